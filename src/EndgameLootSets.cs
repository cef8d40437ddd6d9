/*
 * Turns endgame clears into rewards and lets the player spend them. EndgameLoot rolls item rarity
 * from tier bands in the endgame data, makes set pieces for armor slots while favouring slots the
 * account has not yet discovered, and scales item stats by a random roll. EndgameEconomy prices
 * material rewards by depth, round and contract rank, records one-time milestones in the account
 * data, and settles an interrupted Server Slam run through EndgameAccount.Bank. PerkReroll charges
 * materials to reveal two perk options on Perfected gear, and the player then picks one of them.
 * SlamRun holds the live state of one Server Slam run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    // Set pieces drop only in the five armor slots.
    public static class EndgameLoot
    {
        /// <summary>
        /// SetSlot tests membership in this list, and Make never turns a kind whose slot is not
        /// listed here into a set piece.
        /// </summary>
        private static readonly string[] ArmorSlots =
            { "head", "body", "hands", "feet", "belt" };

        public static bool SetSlot(string slot) { return Array.IndexOf(ArmorSlots, slot) >= 0; }

        /// <summary>
        /// Scans every band and keeps the last one, in table order, whose min is at most tier; if
        /// no band qualifies, the first row is used.
        /// </summary>
        private static Dictionary<string, object> Band(int tier)
        {
            var table = J.Arr(EndgameData.Obj("loot"), "bands");
            var best = J.Obj(table[0]);
            foreach (var o in table) if (tier >= J.I(J.Obj(o), "min")) best = J.Obj(o);
            return best;
        }

        /// <summary>
        /// Weighted pick in which weight i stands for rarity i + 2. With weights 50, 30, 15, 5 and
        /// a roll of 85: 85 - 50 = 35, 35 - 30 = 5, and 5 - 15 &lt; 0 at i = 2, so the result is
        /// rarity 4. If the loop ends without a pick, rarity 3 is returned.
        /// </summary>
        private static int RollRarity(int tier, System.Random rng)
        {
            var weights = J.Arr(Band(tier), "weights");
            float total = 0f;
            foreach (var w in weights) total += J.F(w);
            float r = (float)rng.NextDouble() * total;
            for (int i = 0; i < weights.Count; i++)
            {
                r -= J.F(weights[i]);
                if (r < 0f) return i + 2;
            }
            return 3;
        }

        /// <summary>
        /// Set rows whose hero field equals the given hero; Make picks from this list.
        /// </summary>
        public static List<Dictionary<string, object>> SetsFor(string hero)
        {
            var list = new List<Dictionary<string, object>>();
            foreach (var o in EndgameData.Rows("sets"))
                if (J.S(J.Obj(o), "hero") == hero) list.Add(J.Obj(o));
            return list;
        }

        // Guaranteed set-piece generator.
        public static Item SetPiece(string kind, string hero, string setId, int rarity = 4)
        {
            var set = EndgameData.Named("sets", setId);
            // The base item is built by ItemCatalog.Make at a rarity of at most 4 and then
            // labelled with the requested rarity, so a rarity 5 piece starts as a rarity 4 item.
            var it = ItemCatalog.Make(kind, Mathf.Min(rarity, 4), false, hero, 30, 30);
            it.rarity = rarity;
            it.setId = setId;
            // Rarity 5 and above gets the Perfected prefix; the name joins the set name and the
            // item type name.
            it.name = (rarity >= 5 ? "Perfected " : "") + J.S(set, "name") + " / " + ItemCatalog.Types[kind].name;
            return it;
        }

        public static Item Make(string hero, int tier, System.Random rng,
            string targetSet = "", int forced = -1)
        {
            // A forced rarity replaces the roll, and the result is never below 3.
            int rarity = Mathf.Max(3, forced < 0 ? RollRarity(tier, rng) : forced);
            var kinds = ItemCatalog.LootKinds(hero);
            // Rarity 5 uses the perfected roll range and other rarities use the standard range;
            // scale is a uniform point between the range's two values and multiplies health,
            // armor, power and haste at the end.
            var roll = J.Arr(EndgameData.Obj("loot"), rarity == 5 ? "perfected_roll" : "stat_roll");
            float scale = Mathf.Lerp(J.F(roll[0]), J.F(roll[1]), (float)rng.NextDouble());

            Item it;
            if (rarity >= 4)
            {
                var sets = SetsFor(hero);
                // A random set is always drawn first and then replaced by targetSet if one of the
                // hero's sets has that id, so a targetSet matching none of them leaves the random
                // pick in place.
                var set = sets[rng.Next(sets.Count)];
                foreach (var s in sets) if (J.S(s, "id") == targetSet) set = s;
                string setId = J.S(set, "id");

                var setKinds = new List<string>();
                var unseen = new List<string>();
                // Only kinds for armor slots are candidates; those whose set:slot pair is not yet
                // in the account codex are also collected as unseen.
                foreach (var kind in kinds)
                {
                    if (!SetSlot(ItemCatalog.Types[kind].slot)) continue;
                    setKinds.Add(kind);
                    if (!EndgameAccount.Discovered(setId, ItemCatalog.Types[kind].slot))
                        unseen.Add(kind);
                }
                // Undiscovered slots of the chosen set are favoured, but not guaranteed.
                var pool = unseen.Count > 0 && rng.NextDouble() < 0.7 ? unseen : setKinds;
                // When any unseen slot exists, a roll below 0.7 picks only among unseen kinds;
                // otherwise every set kind is eligible, unseen ones included.
                string pieceKind = pool[rng.Next(pool.Count)];
                it = SetPiece(pieceKind, hero, setId, rarity);
                if (rarity == 5)
                {
                    var perks = new List<Dictionary<string, object>>();
                    // Perks whose min is at most tier are eligible; if none are, the first perk
                    // row is used, so a rarity 5 piece always gets a perk.
                    foreach (var p in EndgameData.Rows("perfected_perks"))
                        if (tier >= J.I(J.Obj(p), "min")) perks.Add(J.Obj(p));
                    if (perks.Count == 0) perks.Add(J.Obj(EndgameData.Rows("perfected_perks")[0]));
                    it.perfectedPerk = J.S(perks[rng.Next(perks.Count)], "id");
                }
            }
            else it = ItemCatalog.Make(kinds[rng.Next(kinds.Length)], rarity, false, hero, 30, 30);

            // Health is rounded back to a whole number after scaling, so 200 health with a scale
            // of 1.1 becomes 220.
            it.health = Mathf.RoundToInt(it.health * scale);
            it.armor *= scale; it.power *= scale; it.haste *= scale;
            return it;
        }

        /// <summary>
        /// Band materials times the deadnet materials factor, then times the hero's Material Yield
        /// bonus, rounded.
        /// </summary>
        public static int MaterialsFor(string hero, int tier)
        {
            return Mathf.RoundToInt(J.F(Band(tier), "materials") *
                J.F(J.Obj(EndgameData.Obj("loot"), "deadnet"), "materials_factor", 2.5f) *
                (1f + EndgameAccount.Effect(hero, "salvage")));
        }

        // Counts distinct compatible pieces per set, one per kind, capped at five.
        public static Dictionary<string, int> Counts(IEnumerable<Item> items, string hero)
        {
            var counts = new Dictionary<string, int>();
            var seen = new HashSet<string>();
            foreach (var it in items)
            {
                if (string.IsNullOrEmpty(it.setId) || !ItemCatalog.Compatible(it, hero) ||
                    !seen.Add(it.setId + ":" + it.kind)) continue;
                int had; counts[it.setId] = Mathf.Min(5, (counts.TryGetValue(it.setId, out had) ? had : 0) + 1);
            }
            return counts;
        }

        /// <summary>
        /// Tooltip lines: for a set piece, a set header and one line per bonus, then the Perfected
        /// perk description if the item has one; an item with neither gets an empty list.
        /// </summary>
        public static List<string> Lines(Item item)
        {
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(item.setId))
            {
                var set = EndgameData.Named("sets", item.setId);
                lines.Add("SET / " + J.S(set, "name", "Unknown"));
                foreach (var kv in J.Obj(set, "bonuses"))
                    lines.Add(kv.Key + " pieces: " + J.S(kv.Value));
            }
            if (!string.IsNullOrEmpty(item.perfectedPerk))
                lines.Add("PERFECTED / " + J.S(EndgameData.Named("perfected_perks", item.perfectedPerk), "description"));
            return lines;
        }
    }

    public static class EndgameEconomy
    {
        /// <summary>
        /// 1 plus the hero's salvage Effect, so a fully bought Material Yield stat (50 * 0.002)
        /// gives 1.1.
        /// </summary>
        private static float Yield(string hero) { return 1f + EndgameAccount.Effect(hero, "salvage"); }

        /// <summary>
        /// Depth counts as at least 1. Up to depth 100 the base is 45 + 1.4 per depth, and after
        /// that 185 + 0.4 per further depth, capped at 260 before the yield is applied. Depth 50
        /// gives 115, depth 100 gives 185, and depth 300 gives 265, which is capped to 260.
        /// </summary>
        public static int DeadnetMaterials(int depth, string hero)
        {
            float d = Mathf.Max(1, depth);
            float raw = d <= 100f ? 45f + 1.4f * d : 185f + 0.4f * (d - 100f);
            return Mathf.RoundToInt(Mathf.Min(260f, raw) * Yield(hero));
        }
        /// <summary>
        /// The base is 8 + round, with the round counted only up to 40, so at most 48 before the
        /// yield.
        /// </summary>
        public static int SlamRoundMaterials(int round, string hero)
        {
            return Mathf.RoundToInt((8 + Mathf.Min(round, 40)) * Yield(hero));
        }
        /// <summary>
        /// Rank is clamped to 1 through 3, giving 42, 54 or 66 before the yield.
        /// </summary>
        public static int ContractMaterials(int rank, string hero)
        {
            return Mathf.RoundToInt((30 + 12 * Mathf.Clamp(rank, 1, 3)) * Yield(hero));
        }

        /// <summary>
        /// Keys of claimed milestones, created in the account data on first use; nothing here ever
        /// removes an entry.
        /// </summary>
        private static List<object> Claimed()
        {
            var d = EndgameAccount.Data();
            if (!(J.Get(d, "milestones") is List<object> l)) d["milestones"] = l = new List<object>();
            return l;
        }
        private static readonly int[] DeadnetMilestoneDepths =
            { 10, 25, 50, 75, 100, 125, 150, 200 };
        private static readonly int[] DeadnetMilestoneRewards =
            { 40, 60, 80, 100, 150, 150, 150, 200 };
        private static readonly int[] SlamMilestoneRounds =
            { 5, 10, 15, 20, 25, 30, 40, 50 };
        private static readonly int[] SlamMilestoneRewards =
            { 40, 60, 80, 100, 120, 140, 160, 200 };

        /// <summary>
        /// Claims every reached, unclaimed milestone in one call and returns their summed reward.
        /// The keys are marked claimed here but no materials are added, so the return value is the
        /// only record of the amount. A first call at depth 30 claims depths 10 and 25 for 40 + 60
        /// = 100, and a repeat call returns 0.
        /// </summary>
        public static int DeadnetMilestone(int depth)
        {
            int total = 0; var claimed = Claimed();
            for (int i = 0; i < DeadnetMilestoneDepths.Length; i++)
            {
                string key = "deadnet:" + DeadnetMilestoneDepths[i];
                if (depth >= DeadnetMilestoneDepths[i] && !claimed.Contains(key))
                {
                    claimed.Add(key); total += DeadnetMilestoneRewards[i];
                }
            }
            return total;
        }
        /// <summary>
        /// Same scheme for Slam rounds under slam: keys; a first call at round 12 claims rounds 5
        /// and 10 for 100.
        /// </summary>
        public static int SlamMilestone(int round)
        {
            int total = 0; var claimed = Claimed();
            for (int i = 0; i < SlamMilestoneRounds.Length; i++)
            {
                string key = "slam:" + SlamMilestoneRounds[i];
                if (round >= SlamMilestoneRounds[i] && !claimed.Contains(key))
                {
                    claimed.Add(key); total += SlamMilestoneRewards[i];
                }
            }
            return total;
        }
        /// <summary>
        /// Shows the first unclaimed milestone of each track in array order, or an all-claimed note
        /// for that track.
        /// </summary>
        public static string NextMilestones()
        {
            var claimed = Claimed();
            string deadnet = "";
            string slam = "";
            for (int i = 0; i < DeadnetMilestoneDepths.Length && deadnet.Length == 0; i++)
                if (!claimed.Contains("deadnet:" + DeadnetMilestoneDepths[i]))
                    deadnet = "Deadnet depth " + DeadnetMilestoneDepths[i] + " first clear +" + DeadnetMilestoneRewards[i];
            for (int i = 0; i < SlamMilestoneRounds.Length && slam.Length == 0; i++)
                if (!claimed.Contains("slam:" + SlamMilestoneRounds[i]))
                    slam = "Slam round " + SlamMilestoneRounds[i] + " first clear +" + SlamMilestoneRewards[i];
            return (deadnet.Length > 0 ? deadnet : "All Deadnet milestones claimed") + "  •  " +
                (slam.Length > 0 ? slam : "All Slam milestones claimed");
        }

        // Settles a Server Slam run that was left active. The bonus cache is banked through
        // the run's ledger entry only if the run had reached its extraction decision, so the
        // same rewards can never be banked twice.
        public static string ResolveInterrupted()
        {
            var d = EndgameAccount.Data();
            // Returns an empty string when no active run is stored.
            if (!(J.Get(d, "slam_active") is Dictionary<string, object> a)) return "";
            string runId = J.S(a, "run_id");
            string msg;
            if (J.B(a, "at_decision"))
            {
                var bonus = new List<Item>();
                foreach (var o in J.Arr(a, "bonus"))
                {
                    // Entries that fail to load are dropped from the bonus.
                    var it = Item.FromData(o);
                    if (it != null) bonus.Add(it);
                }
                // The ledger id is built from the run id, so resolving the same run again banks
                // nothing.
                EndgameAccount.Bank("slam:" + runId + ":bonus", bonus, J.I(a, "bonus_materials"));
                msg = "Your last Server Slam run ended at round " + J.I(a, "round") +
                    "'s extraction point: secured and bonus rewards are in the vault.";
            }
            else
            {
                msg = "Your last Server Slam run was interrupted mid-round: secured " +
                    "rewards are in the vault; the unextracted bonus cache was lost.";
            }
            // The active run is cleared in both branches, so the next call returns an empty
            // string.
            d.Remove("slam_active");
            return msg;
        }
    }

    // material cost rises on repeated rerolls of the same item.
    public static class PerkReroll
    {
        /// <summary>
        /// 60 materials for the first reroll plus 30 per earlier reroll, counting at most four: 60,
        /// 90, 120, 150, then 180 from the fifth reroll on.
        /// </summary>
        public static int Cost(Item item) { return 60 + 30 * Mathf.Min(item.rerolls, 4); }

        public static bool Eligible(Item item)
        {
            return item != null && !string.IsNullOrEmpty(item.perfectedPerk);
        }

        /// <summary>
        /// Every perk except the current one, shuffled and cut to at most two. Pay calls this
        /// before raising rerolls, so the seed uses the count of earlier rerolls, and the same item
        /// at the same count always gets the same pair.
        /// </summary>
        public static List<string> Candidates(Item item)
        {
            var ids = new List<string>();
            foreach (var o in EndgameData.Rows("perfected_perks"))
            {
                string id = J.S(J.Obj(o), "id");
                if (id != item.perfectedPerk) ids.Add(id);
            }
            // Deterministic per item/reroll (uid hashed, not string.GetHashCode, which varies
            // across processes) and fully drained by the Fisher-Yates swaps.
            var rng = new System.Random(StableHash(item.uid + ":" + item.rerolls));
            for (int i = ids.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                string tmp = ids[i]; ids[i] = ids[j]; ids[j] = tmp;
            }
            return ids.GetRange(0, Mathf.Min(2, ids.Count));
        }

        /// <summary>
        /// 32-bit FNV-1a over UTF-16 code units; unchecked lets the multiply wrap, and the sign bit
        /// is masked off so the seed is never negative.
        /// </summary>
        public static int StableHash(string s)
        {
            unchecked { uint h = 2166136261u; foreach (char c in s) { h ^= c; h *= 16777619u; } return (int)(h & 0x7fffffff); }
        }

        // Pays and reveals two perks. The player must choose from them before paying again.
        public static bool Pay(Item item, out string message)
        {
            message = "";
            if (!Eligible(item)) { message = "Only Perfected gear has a rerollable perk"; return false; }
            // A pending reveal blocks another payment, so Choose must be called between two
            // payments.
            if (item.rerollOptions.Count > 0) { message = "Choose from the revealed perks first"; return false; }
            int cost = Cost(item);
            if (EndgameAccount.Materials < cost)
            {
                message = "Need " + cost + " materials (" + (cost - EndgameAccount.Materials) + " short)";
                return false;
            }
            // Materials are deducted before the options are drawn; rerolls is raised afterwards,
            // which raises the next cost and changes the next seed.
            EndgameAccount.Materials -= cost;
            item.rerollOptions = Candidates(item);
            item.rerolls++;
            message = "Two perks revealed";
            return true;
        }

        /// <summary>
        /// Accepts only a perk from the revealed options, and anything else keeps the current perk.
        /// The options are cleared in every case, so a null or unlisted id ends the reveal and the
        /// paid reroll is used up.
        /// </summary>
        public static void Choose(Item item, string perkId)
        {
            if (!string.IsNullOrEmpty(perkId) && item.rerollOptions.Contains(perkId))
                item.perfectedPerk = perkId;
            item.rerollOptions.Clear();
        }

        /// <summary>
        /// The name and description of one perk row, joined by a colon.
        /// </summary>
        public static string Describe(string id)
        {
            return J.S(EndgameData.Named("perfected_perks", id), "name") + ": " +
                J.S(EndgameData.Named("perfected_perks", id), "description");
        }
    }

    /// <summary>
    /// Mutable state of one Server Slam run, holding starting values only: round 1, three lives,
    /// several clocks preset, and a fresh id from ItemCatalog.NewId.
    /// </summary>
    public class SlamRun
    {
        public int round = 1;
        public int wave;
        public int kills;
        public int lives = 3;
        public int contained;
        public int securedMaterials;
        public int bonusMaterials;
        public int pendingXp;
        public float taskTarget;
        public float roundSeconds;
        public float modifierClock = 15f;
        public float bossClock = 7f;
        public float laneClock;
        public float nodeClock;
        public float hazardClock = 5f;
        public float xpClock = 1f;
        public bool running = true;
        public bool taskFailed;
        public int tasksCompleted;
        public float seconds;
        public string lastWave = "";
        public string challenge = "";
        public string task = "";
        public string introducing = "";
        public string bossPreview = "";
        public bool finished;
        public bool waveHazard;
        public readonly List<string> modifiers = new List<string>();
        public readonly HashSet<string> seenModifiers = new HashSet<string>();
        public readonly List<Item> secured = new List<Item>();
        public readonly List<Item> bonus = new List<Item>();
        public string id = ItemCatalog.NewId();
        public readonly List<Foe> challengeFoes = new List<Foe>();
        public System.Random rng;
        public SlamUplink uplink;
        public int livesAtRoundStart = 3;
    }
}
