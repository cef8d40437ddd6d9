/*
 * Keeps the account-wide endgame progression in the one persisted dictionary from Prefs.endgame,
 * which Data fills with defaults on every access. Experience from Gain raises the account rank,
 * and each rank adds one point to one of the four categories in turn; each hero spends those
 * points on up to two stats per category through Reason and Buy, and Effect turns the spent ranks
 * into bonus values. Rewards go through Bank, whose transaction ledger turns a repeated claim into
 * a no-op, into an inbox that Deliver later moves into a hero's backpack. Discover and Record keep
 * the set-piece codex, the deepest cleared depth and per-hero best times.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    // Permanent prestige. Requires a completed campaign and a level-30 hero. The four
    // categories each allow two active stats plus one point from every four ranks.
    public static class EndgameAccount
    {
        /// <summary>
        /// Reason enforces this only when a stat with zero ranks is added, so stats that already
        /// hold ranks can keep growing after a category has two active stats.
        /// </summary>
        public const int ActivePerCategory = 2;
        /// <summary>
        /// Normalize clamps a stored rank down to this value, and Gain never raises the rank past
        /// it.
        /// </summary>
        public const int MaxRank = 300;
        /// <summary>
        /// Indexed by Stat.category; CategoryPoints clamps its argument into this range, while
        /// Reason uses the stat's category directly to name it in messages.
        /// </summary>
        public static readonly string[] Categories = { "Core", "Offense", "Defense", "Utility" };

        /// <summary>
        /// Static definition of one buyable stat: category indexes Categories, a max of 0 means no
        /// cap because every check tests max &gt; 0, and Effect multiplies perPoint by the hero's
        /// rank and sums stats by their effect key.
        /// </summary>
        public class Stat
        {
            public string id, name, effect, description;
            public int category, max;
            public float perPoint;
        }

        /// <summary>
        /// Builds one Stat row so each entry in the table below is a single call.
        /// </summary>
        private static Stat S(string id, int category, string name, string effect,
            float perPoint, int max, string description)
        {
            return new Stat { id = id, category = category, name = name, effect = effect,
                perPoint = perPoint, max = max, description = description };
        }

        /// <summary>
        /// Lookups go by id through Named, so order here is only display order. Effect sums every
        /// stat whose effect equals the requested key; power at 75 ranks gives 75 * 0.002 = 0.15.
        /// </summary>
        public static readonly Stat[] Stats =
        {
            S("primary", 0, "Primary Attribute", "primary", 1f, 0,
                "+1 class primary attribute per point. No cap."),
            S("vitality", 0, "Vitality", "vitality", 1f, 0,
                "+1 vitality per point (+2 life). No cap."),
            S("speed", 0, "Movement Speed", "speed", 0.001f, 25,
                "+0.1% base movement speed per point; maximum +2.5%."),
            S("regen", 0, "Resource Recovery", "regen", 0.06f, 25,
                "+0.06 resource per second per point; maximum +1.5."),

            S("power", 1, "Damage", "power", 0.002f, 75,
                "+0.2% damage per point; maximum +15%."),
            S("crit", 1, "Critical Chance", "crit", 0.001f, 75,
                "+0.1 points critical chance per point; maximum +7.5."),
            S("haste", 1, "Cooldown Reduction", "haste", 0.0015f, 75,
                "Skills recharge 0.15% faster per point; maximum +11.25%."),
            S("ultimate_cdr", 1, "Ultimate Recovery", "ultimate_cdr", 0.002f, 75,
                "Ultimate cooldown reduced by 0.2% per point; maximum 15%."),

            S("health", 2, "Base Life", "health", 0.0025f, 75,
                "+0.25% base life per point; maximum +18.75%."),
            S("reduction", 2, "Damage Reduction", "reduction", 0.0015f, 75,
                "0.15% damage reduction per point; maximum 11.25%."),
            S("armor", 2, "Armor", "armor", 0.05f, 75,
                "+0.05 armor per point; maximum +3.75 armor."),
            S("life_regen", 2, "Life Recovery", "life_regen", 0.1f, 75,
                "Recover +0.1 life per second per point; maximum +7.5."),

            S("cost", 3, "Skill Resource Cost", "cost", 0.0015f, 75,
                "Active skills cost 0.15% less resource per point; maximum 11.25%."),
            S("refund", 3, "Cast Resource Return", "refund", 0.1f, 75,
                "Active skill releases return 0.1 resource per point; maximum +7.5."),
            S("salvage", 3, "Material Yield", "salvage", 0.002f, 50,
                "+0.2% endgame reward materials per point; maximum +10%."),
            S("xp", 3, "Overclock Experience", "xp", 0.002f, 75,
                "+0.2% Overclock experience per point; maximum +15%.")
        };

        /// <summary>
        /// Linear search that returns null for an id not in Stats; Reason reports such an id as
        /// unknown, Spent and ActiveIn skip it, and Normalize refunds it.
        /// </summary>
        public static Stat Named(string id) { return Array.Find(Stats, s => s.id == id); }

        /// <summary>
        /// Every accessor calls this first, so missing keys are added to the stored dictionary
        /// before use; existing values are never overwritten, which lets saved data from older
        /// accounts pick up new fields.
        /// </summary>
        public static Dictionary<string, object> Data()
        {
            var d = Prefs.endgame;
            void Default(string k, object v) { if (!d.ContainsKey(k)) d[k] = v; }
            Default("rank", 0);
            Default("xp", 0);
            Default("allocations", new Dictionary<string, object>());
            Default("depth", 1);
            Default("completed_depth", 0);
            Default("records", new Dictionary<string, object>());
            Default("mythics", new List<object>());
            Default("perfected", new List<object>());
            Default("materials", 0);
            Default("prestige", 0);
            Default("recovered_profiles", 0);
            Default("inbox", new List<object>());
            Default("slam_round", 0);
            Default("contained_rounds", 0);
            return d;
        }

        // Endgame rewards are a material log, not random direct backpack insertion.
        public static List<object> Inbox { get { return J.Arr(Data(), "inbox"); } }
        /// <summary>
        /// Records the set piece in the codex before logging it, so a piece counts as discovered as
        /// soon as it is deposited, even if it is never delivered.
        /// </summary>
        public static void Deposit(Item item)
        {
            Discover(item);
            Inbox.Add(item.ToData());
        }

        // Idempotent endgame claim. The transaction ledger (bounded to the last 400)
        // makes a duplicated accounting action a harmless no-op rather than a second
        // deposit of materials or gear into the durable log.
        public static bool Bank(string txId, IEnumerable<Item> items, int materials)
        {
            var ledger = Ledger;
            if (ledger.Contains(txId)) return false;
            // Items and materials are committed before the id is recorded; a null items argument
            // banks materials only, and a negative materials value adds nothing.
            if (items != null) foreach (var it in items) Deposit(it);
            Materials += Mathf.Max(0, materials);
            // Ids are trimmed oldest-first once there are more than 400, so only the 400 most
            // recent ids are recognised by the check above and by Banked.
            ledger.Add(txId);
            while (ledger.Count > 400) ledger.RemoveAt(0);
            return true;
        }

        public static bool Banked(string txId) { return Ledger.Contains(txId); }

        /// <summary>
        /// Created and stored on first use; it is not among the defaults in Data, so accounts
        /// without a ledger gain one here.
        /// </summary>
        private static List<object> Ledger
        {
            get
            {
                var d = Data();
                if (!(J.Get(d, "ledger") is List<object> l)) d["ledger"] = l = new List<object>();
                return l;
            }
        }

        /// <summary>
        /// Walks the inbox in order; entries that fail to load or do not fit the hero's kind are
        /// skipped and stay for other heroes, and the first item the backpack refuses ends the
        /// pass. Returns how many items were moved.
        /// </summary>
        public static int Deliver(Hero hero)
        {
            int n = 0;
            var inbox = Inbox;
            for (int i = 0; i < inbox.Count; i++)
            {
                var item = Item.FromData(inbox[i]);
                if (item == null || !ItemCatalog.Compatible(item, hero.kind)) continue;
                if (!hero.AddItem(item)) break;          // backpack full; preserve the rest
                // Stepping i back keeps the index on the entry that slid into the removed slot.
                inbox.RemoveAt(i--); n++;
            }
            return n;
        }

        public static int Rank { get { return J.I(Data(), "rank"); } }
        public static int Materials { get { return J.I(Data(), "materials"); } set { Data()["materials"] = value; } }
        /// <summary>
        /// Never below 1, even if the stored depth is zero or negative.
        /// </summary>
        public static int MaxDepth { get { return Mathf.Max(1, J.I(Data(), "depth", 1)); } }

        /// <summary>
        /// Either campaign flag unlocks the endgame; while neither is set, Effect returns zero and
        /// Reason refuses every purchase.
        /// </summary>
        public static bool Unlocked() { return Prefs.fullCampaignCompleted || Prefs.campaignComplete; }
        public static bool Eligible(Hero h) { return h != null && h.level >= GameData.MaxLevel && Unlocked(); }

        /// <summary>
        /// Deals ranks to categories round-robin: every four full ranks give each category one
        /// point, and the remainder goes to the lowest-index categories. At rank 6, 6 / 4 = 1 point
        /// each and the remainder of 2 adds one to categories 0 and 1, giving Core 2, Offense 2,
        /// Defense 1, Utility 1. Negative ranks count as zero.
        /// </summary>
        private static int RawPoints(int level, int category)
        {
            return Mathf.Max(0, level) / 4 + (Mathf.Max(0, level) % 4 > category ? 1 : 0);
        }
        public static int CategoryPoints(int category)
        {
            return RawPoints(Rank, Mathf.Clamp(category, 0, Categories.Length - 1));
        }

        /// <summary>
        /// Without create, a hero with no allocations is not added to the stored data; Buy passes
        /// create so that its write lands in the saved allocations.
        /// </summary>
        private static Dictionary<string, object> Allocation(string hero, bool create = false)
        {
            var all = J.Obj(Data(), "allocations");
            if (!all.ContainsKey(hero) && create) all[hero] = new Dictionary<string, object>();
            return J.Obj(J.Get(all, hero));
        }
        public static int RankOf(string hero, string id) { return J.I(Allocation(hero), id); }
        /// <summary>
        /// A negative category sums every known stat; ids not in Stats are ignored.
        /// </summary>
        public static int Spent(string hero, int category = -1)
        {
            int t = 0;
            foreach (var kv in Allocation(hero))
            {
                var s = Named(kv.Key);
                if (s != null && (category < 0 || s.category == category)) t += J.I(kv.Value);
            }
            return t;
        }
        private static int ActiveIn(string hero, int category)
        {
            int n = 0;
            foreach (var kv in Allocation(hero))
            {
                var s = Named(kv.Key);
                if (s != null && s.category == category && J.I(kv.Value) > 0) n++;
            }
            return n;
        }

        /// <summary>
        /// Returns an empty string when one point can be bought. Otherwise it returns the first
        /// failing check, in this order: unknown id, locked endgame, stat at its cap, category
        /// already holding two active stats, no unspent category points.
        /// </summary>
        public static string Reason(string hero, string id)
        {
            var s = Named(id);
            if (s == null) return "Unknown allocation";
            if (!Unlocked()) return "Complete all six campaign chapters first";
            if (s.max > 0 && RankOf(hero, id) >= s.max) return "Stat capped";
            if (RankOf(hero, id) == 0 && ActiveIn(hero, s.category) >= ActivePerCategory)
                return "Two stats already selected in " + Categories[s.category];
            if (Spent(hero, s.category) >= CategoryPoints(s.category))
                return "Earn another " + Categories[s.category] + " point";
            return "";
        }

        /// <summary>
        /// Spends up to amount points at once, at least one. The gain is limited by the category's
        /// unspent points and, for capped stats, by the room left. With 3 unspent Offense points,
        /// power at 74 and amount 5: min(5, 3) = 3, then min(3, 75 - 74) = 1.
        /// </summary>
        public static bool Buy(string hero, string id, int amount = 1)
        {
            if (Reason(hero, id).Length > 0) return false;
            var s = Named(id);
            int left = CategoryPoints(s.category) - Spent(hero, s.category);
            int gain = Mathf.Min(Mathf.Max(1, amount), left);
            if (s.max > 0) gain = Mathf.Min(gain, s.max - RankOf(hero, id));
            if (gain <= 0) return false;
            Allocation(hero, true)[id] = RankOf(hero, id) + gain;
            return true;
        }

        /// <summary>
        /// Replaces the hero's allocations with an empty set. Points come from rank rather than a
        /// stored balance, so every category's points become unspent again.
        /// </summary>
        public static void Respec(string hero)
        {
            J.Obj(Data(), "allocations")[hero] = new Dictionary<string, object>();
        }

        /// <summary>
        /// Returns zero while the endgame is locked, even if ranks are stored.
        /// </summary>
        public static float Effect(string hero, string key)
        {
            if (!Unlocked()) return 0f;
            float v = 0f;
            foreach (var s in Stats) if (s.effect == key) v += RankOf(hero, s.id) * s.perPoint;
            return v;
        }

        /// <summary>
        /// Experience needed to leave a rank: 1200 at rank 0, plus 80 per rank up to rank 100, so
        /// 9200 from rank 100 on.
        /// </summary>
        private static int Cost(int rank) { return 1200 + Mathf.Min(100, rank) * 80; }
        public static int Needed() { return Cost(Rank); }
        // Invariant for account data from any version: bounded rank, known/capped
        // allocations only, and no more points spent in a category than it has available.
        public static int Normalize()
        {
            var d = Data();
            int refunded = 0;
            if (J.I(d, "rank") > MaxRank) d["rank"] = MaxRank;
            // The pairs and keys are copied first because the loops below remove or change
            // dictionary entries, which is not allowed while enumerating that dictionary.
            foreach (var kv in new List<KeyValuePair<string, object>>(J.Obj(d, "allocations")))
            {
                var alloc = J.Obj(kv.Value);
                foreach (var id in new List<string>(alloc.Keys))
                {
                    var s = Named(id);
                    // Unknown ids are dropped and their whole rank is refunded.
                    if (s == null) { refunded += J.I(alloc[id]); alloc.Remove(id); continue; }
                    if (s.max > 0 && J.I(alloc[id]) > s.max) { refunded += J.I(alloc[id]) - s.max; alloc[id] = s.max; }
                }
                // An over-spent category loses points from its largest allocation first. With 2
                // Offense points, power at 3 and crit at 1, the excess is 2; power loses 2 and
                // ends at 1, while crit stays at 1.
                for (int c = 0; c < Categories.Length; c++)
                {
                    int excess = Spent(kv.Key, c) - CategoryPoints(c);
                    while (excess > 0)
                    {
                        string worst = null;
                        foreach (var id in alloc.Keys)
                            if (Named(id)?.category == c && (worst == null || J.I(alloc[id]) > J.I(alloc[worst]))) worst = id;
                        // Stops when the category has no stat left to take from.
                        if (worst == null) break;
                        int take = Mathf.Min(excess, J.I(alloc[worst]));
                        alloc[worst] = J.I(alloc[worst]) - take;
                        excess -= take; refunded += take;
                    }
                }
            }
            return refunded;
        }
        public static int Xp { get { return J.I(Data(), "xp"); } }
        // Called after a post-campaign clear. Overflow past rank 300 banks materials.
        public static int Gain(int amount, string hero)
        {
            // Locked accounts and non-positive amounts gain nothing; the return value is the
            // number of ranks gained.
            if (!Unlocked() || amount <= 0) return 0;
            var d = Data();
            int old = Rank;
            int rank = old;
            // The hero's Overclock Experience bonus scales the whole amount, so 1000 with +15%
            // adds 1150.
            int xp = J.I(d, "xp") + Mathf.RoundToInt(amount * (1f + Effect(hero, "xp")));
            // Loops so one large gain can cross several ranks; at the maximum rank, each further
            // full cost adds one prestige and 10 materials while the rank stays the same.
            while (xp >= Cost(rank))
            {
                xp -= Cost(rank);
                if (rank >= MaxRank) { d["prestige"] = J.I(d, "prestige") + 1; d["materials"] = J.I(d, "materials") + 10; }
                else rank++;
            }
            d["xp"] = xp; d["rank"] = rank;
            return rank - old;
        }

        // Account codex and most-viable starting depth.
        public static void Discover(Item item)
        {
            // Only set pieces are recorded.
            if (string.IsNullOrEmpty(item.setId)) return;
            // Rarity 5 and above goes to the perfected list and lower rarities go to mythics;
            // entries are keyed set:slot and stored once.
            var key = item.rarity >= 5 ? "perfected" : "mythics";
            var l = J.Arr(Data(), key);
            string id = item.setId + ":" + item.slot;
            if (!l.Contains(id)) l.Add(id);
        }
        /// <summary>
        /// A slot counts as discovered if it is in either list, whatever its rarity.
        /// </summary>
        public static bool Discovered(string setId, string slot)
        {
            string id = setId + ":" + slot;
            return J.Arr(Data(), "mythics").Contains(id) || J.Arr(Data(), "perfected").Contains(id);
        }

        /// <summary>
        /// Raises the unlocked starting depth to one past the deepest clear, so clearing depth 12
        /// allows starting at 13; a shallower clear never lowers it.
        /// </summary>
        public static void Record(int depth, float seconds, string hero)
        {
            var d = Data();
            d["completed_depth"] = Mathf.Max(J.I(d, "completed_depth"), depth);
            d["depth"] = Mathf.Max(J.I(d, "depth", 1), depth + 1);
            var records = J.Obj(d, "records");
            // Records are kept per hero and current difficulty; solo is the only mode this method
            // writes.
            string key = hero + ":" + Prefs.difficulty + ":solo";
            var rec = J.Obj(J.Get(records, key));
            if (!records.ContainsKey(key)) records[key] = rec;
            rec["depth"] = Mathf.Max(J.I(rec, "depth"), depth);
            var times = J.Obj(J.Get(rec, "times"));
            if (!rec.ContainsKey("times")) rec["times"] = times;
            string k = depth.ToString();
            // Keeps the fastest time for each depth: a stored 100 s and a new 90 s leave 90 s, and
            // a first clear stores its own time.
            times[k] = Mathf.Min(J.Has(times, k) ? J.F(times, k, 0f) : float.MaxValue, seconds);
        }
    }
}
