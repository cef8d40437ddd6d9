/*
 * Sets up scripted endgame test runs and builds the forge, records, vault and contract menus for
 * the game. StartDeadnetFixture prepares a fixed level-30 hero and starts one of three run types,
 * chosen by flags and command-line arguments. DeadnetTestFrame and SlamTestFrame are then polled
 * once per bot step until one calls FinishDeadnetTest, which quits the application. Each menu
 * builds a list of label and action pairs and shows it with menus.ShowPanel. Most actions save the
 * loadout after they change anything and then re-show their own panel, so the labels reflect the
 * new material count and items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// deadnetEntry selects the lighter profile: difficulty 1, overclock rank 0, no point
        /// purchases and catalog gear only. Otherwise the hero gets difficulty 2, rank 100, eight
        /// stat purchases and set pieces in set slots.
        /// </summary>
        void StartDeadnetFixture()
        {
            deadnetStarted = true;
            levelBoosted = true;
            var h = hero;
            Prefs.overclockUnlocked = true; Prefs.campaignComplete = true; Prefs.fullCampaignCompleted = true;
            Prefs.difficulty = deadnetEntry ? 1 : 2;
            // The endgame dictionary is replaced before EndgameAccount.Data() and the Buy calls
            // below, so those writes come after the reset.
            Prefs.endgame = new Dictionary<string, object>();
            var acct = EndgameAccount.Data();
            acct["rank"] = deadnetEntry ? 0 : 100; acct["depth"] = 100;
            // The entry profile iterates an empty array, so it buys nothing. A refused purchase is
            // only logged with its reason, and setup continues.
            foreach (var (stat, pts) in deadnetEntry ? new (string, int)[0] : new[] {
                ("primary", 15), ("vitality", 10), ("power", 15), ("crit", 10),
                ("reduction", 15), ("health", 10), ("cost", 15), ("refund", 10) })
                if (!EndgameAccount.Buy(h.kind, stat, pts))
                    Log("  overclock allocation refused: " + stat + " " + EndgameAccount.Reason(h.kind, stat));
            h.level = 30; h.xp = 0; SpendSkillPoints(h);
            h.equipped.Clear(); h.backpack.Clear();
            // Builds one item per loot kind. The first compatible item for a slot wins, and rings
            // fill ring_left and then ring_right, so a third ring is dropped.
            foreach (var kind in ItemCatalog.LootKinds(h.kind))
            {
                var slot = ItemCatalog.Types[kind].slot;
                // Set pieces use set id kind + "_0" and only fill slots that EndgameLoot.SetSlot
                // accepts. All other slots get a catalog item built with the fixed arguments
                // shown.
                var gear = EndgameLoot.SetSlot(slot) && !deadnetEntry ? EndgameLoot.SetPiece(kind, h.kind, h.kind + "_0", 4) : ItemCatalog.Make(kind, 3, false, h.kind, 30, 30);
                if (!ItemCatalog.Compatible(gear, h.kind)) continue;
                if (slot == "ring")
                {
                    if (!h.equipped.ContainsKey("ring_left")) h.equipped["ring_left"] = gear;
                    else if (!h.equipped.ContainsKey("ring_right")) h.equipped["ring_right"] = gear;
                }
                else if (!h.equipped.ContainsKey(slot)) h.equipped[slot] = gear;
            }
            // This check runs after the loop, so any offhand chosen earlier is removed whenever
            // the weapon is a staff.
            if (h.equipped.TryGetValue("weapon", out var w0) && w0.kind == "staff") h.equipped.Remove("offhand");
            // The recalculation runs before the refill, so hp and potions are set from the values
            // left after it.
            h.RecalculateEquipment();
            h.hp = h.maxHp; h.potions = h.maxPotions;
            // Find a seed whose objective is the kind requested on the command line.
            var args = Environment.GetCommandLineArgs();
            int oi = Array.IndexOf(args, "--objective");
            // The value is the argument that follows "--objective". If the flag is absent or is
            // the last argument, the default is "surge".
            string wanted = oi >= 0 && oi + 1 < args.Length ? args[oi + 1] : "surge";
            int pick = 44;
            // Scans seeds 0 to 3999 for the first one whose composed objective matches and whose
            // Make result is non-null. If none matches, pick stays 44.
            for (int s = 0; s < 4000; s++)
                if (ObjectiveKind(DeadnetGen.Compose(s, deadnetDepth).objective) == wanted
                    && DeadnetGen.Make(s, deadnetDepth) != null) { pick = s; break; }
            string sets = "";
            foreach (var kv in h.SetRanks) sets += kv.Key + "=" + kv.Value + " ";
            Log($"DEADNET fixture: {h.kind} depth {deadnetDepth} seed {pick} life {h.maxHp:0} power {h.Power():0.0} armor {h.armor:0.0} crit {h.crit:0.000} overclock {EndgameAccount.Rank} sets {sets}");
            // Slam mode takes precedence, then a contract from "--contract", then a plain Deadnet
            // run. Any refusal ends the test as a failure.
            if (slamTest)
            {
                if (!StartSlam())
                { Log("SLAM start refused"); FinishDeadnetTest(false); return; }
                Log("SLAM started: modifiers " + string.Join(", ", slam.modifiers));
                return;
            }
            int ci = Array.IndexOf(args, "--contract");
            if (ci >= 0 && ci + 1 < args.Length)
            {
                // The contract rank comes from the depth clamped to 1..3, so a fixture depth of
                // 100 becomes rank 3.
                int r = Mathf.Clamp(deadnetDepth, 1, 3);
                if (!StartContract(args[ci + 1], r))
                { Log("CONTRACT start refused"); FinishDeadnetTest(false); return; }
                Log("CONTRACT " + args[ci + 1] + " rank " + r + " objective " + deadnet.objective.kind);
                return;
            }
            if (!StartDeadnet(deadnetDepth, pick, h.kind + "_0", false))
            { Log("DEADNET start refused"); FinishDeadnetTest(false); return; }
            Log("DEADNET layout: rooms " + deadnet.layout.rooms.Count
                + " biome " + deadnet.layout.biome + " modifiers " + DeadnetModifierText());
        }
        /// <summary>
        /// Returns true once the test has ended, and false while the bot should keep playing.
        /// Status lines are logged every 30 seconds of accumulated bot time.
        /// </summary>
        bool DeadnetTestFrame()
        {
            if (deadnet == null)
            { Log("DEADNET run terminated before the boss fell"); FinishDeadnetTest(false); return true; }
            var d = deadnet;
            deadnetReport += BotStep;
            if (deadnetReport >= 30f)
            {
                deadnetReport = 0;
                // The room total excludes one room, so "visited 4/5" means a six-room layout.
                Log($"  t={d.seconds:0}s life {hero.hp:0}/{hero.maxHp:0} enemies {Enemies().Count} kills {d.kills} "
                  + $"visited {d.visited.Count}/{d.layout.rooms.Count - 1} surge {d.surge:0}% core {d.inCore} "
                  + $"boss {(d.bossSpawned ? (boss != null ? (boss.hp / boss.maxHp).ToString("0%") : "dead") : "-")} "
                  + $"deaths {d.deaths} objective {(d.objective != null ? d.objective.kind + " " + d.objective.progress + "/" + d.objective.target : "-")} "
                  + $"to-goal {Vector2.Distance(hero.Position, ObjectivePosition()):0}");
            }
            // Success is only declared 4 seconds of bot time after the chest opens. deadnetAfter
            // is never reset here, so the wait runs once.
            if (!d.chestOpened) return false;
            deadnetAfter += BotStep;
            if (deadnetAfter < 4f) return false;
            Log($"DEADNET cleared: depth {d.depth} objective {d.objective?.kind} in {d.seconds:0.0}s "
              + $"(+{d.penaltySeconds}s penalties) boss fight {d.bossSeconds:0.0}s kills {d.kills} deaths {d.deaths} "
              + $"items {d.secured.Count} materials {d.materials} (+{d.milestone} milestone) overclock {EndgameAccount.Rank}");
            FinishDeadnetTest(true);
            return true;
        }
        /// <summary>
        /// Returns false only while the mode is Play and the run has not finished. Every other path
        /// returns true.
        /// </summary>
        bool SlamTestFrame()
        {
            if (slam == null)
            { Log("SLAM run left early"); FinishDeadnetTest(false); return true; }
            var s = slam;
            deadnetReport += BotStep;
            // Status is logged only in Play mode. The timer keeps growing while paused, so the
            // first Play frame after a long pause logs at once.
            if (deadnetReport >= 60f && mode == GameMode.Play)
            {
                deadnetReport = 0;
                Log($"  t={s.seconds:0}s round {s.round} wave {s.wave} lives {s.lives} life {hero.hp:0}/{hero.maxHp:0} "
                  + $"enemies {Enemies().Count} kills {s.kills}");
            }
            if (s.finished)
            {
                deadnetAfter += BotStep;
                // After the run finishes, this waits 4 seconds of bot time before logging the
                // summary and passing.
                if (deadnetAfter < 4f) return true;
                Log($"SLAM ended: reached round {s.round} wave {s.wave} in {s.seconds:0}s, kills {s.kills}, "
                  + $"rounds contained {s.contained}, secured {s.secured.Count}, overclock {EndgameAccount.Rank}, "
                  + $"materials secured {s.securedMaterials} bonus {s.bonusMaterials} tasks {s.tasksCompleted}");
                FinishDeadnetTest(true);
                return true;
            }
            // A round has ended here: the run is not running, lives remain, the game is paused and
            // at least three waves were reached.
            if (!s.running && s.lives > 0 && mode == GameMode.Pause && s.wave >= 3) // between rounds
            {
                // Comparing with slamLastRound logs each cleared round once, even though
                // ContinueSlamRound is called on every such frame.
                if (s.round != slamLastRound)
                {
                    slamLastRound = s.round;
                    Log($"  ROUND {s.round} cleared at t={s.seconds:0}s, lives {s.lives}, materials {s.securedMaterials}+{s.bonusMaterials} {s.challenge}");
                }
                ContinueSlamRound();
                return true;
            }
            if (mode != GameMode.Play) return true;
            return false;
        }
        /// <summary>
        /// Sets bot.done, writes the pass or fail marker, closes the video and the log, and quits
        /// with exit code 0 for pass or 1 for fail.
        /// </summary>
        void FinishDeadnetTest(bool pass)
        {
            bot.done = true;
            Log(pass ? "DEADNET_PASS" : "DEADNET_FAIL");
            CloseVideo(); log?.Close();
            Application.Quit(pass ? 0 : 1);
        }

        /// <summary>
        /// Adds one option for each pair of an owned, compatible set item and a different set of
        /// the chosen class. Items without a set id are skipped.
        /// </summary>
        void ShowTransmute()
        {
            var options = new List<(string, Action)> { ("BACK", ShowForge) };
            var sets = EndgameLoot.SetsFor(chosen);
            foreach (var (item, where) in OwnedGear())
            {
                if (string.IsNullOrEmpty(item.setId) || !ItemCatalog.Compatible(item, chosen)) continue;
                foreach (var set in sets)
                {
                    string setId = J.S(set, "id");
                    if (setId == item.setId) continue;
                    var it = item; // capture for the lambda
                    options.Add((item.name + item.TierTag + " / " + where + " → " + J.S(set, "name"), () =>
                    {
                        // Materials are checked when the option is clicked, not when it is listed,
                        // because the count may have dropped since the panel was built.
                        if (EndgameAccount.Materials < TransmuteCost)
                        { Toast("Need " + (TransmuteCost - EndgameAccount.Materials) + " more materials"); ShowTransmute(); return; }
                        EndgameAccount.Materials -= TransmuteCost;
                        // The old set name is read before setId changes. The item name only
                        // changes if it contains that old name.
                        var oldName = J.S(EndgameData.Named("sets", it.setId), "name");
                        it.setId = setId;
                        it.name = it.name.Replace(oldName, J.S(set, "name"));
                        EndgameAccount.Discover(it);
                        hero.RecalculateEquipment();
                        SaveLoadout(true);
                        Toast("Transmuted • " + it.name);
                        ShowTransmute();
                    }));
                }
            }
            menus.ShowPanel("FORGE / TRANSMUTE A SET PIECE",
                EndgameAccount.Materials + " materials. Move a set piece to another of your class's sets for " + TransmuteCost + " materials. Rarity, tier, stats and Perfected perk are kept.",
                options, "eli");
        }
        /// <summary>
        /// eligible only changes the text here. The upgrade, forge and reroll checks happen inside
        /// the actions they lead to.
        /// </summary>
        public void ShowForge()
        {
            bool eligible = EndgameAccount.Eligible(hero);
            var options = new List<(string, Action)>
            {
                ("UPGRADE GEAR / TIER I-III", ShowUpgradeList),
                ("FORGE A SET PIECE / " + ForgeSetCost + " MATERIALS", ShowForgeSets),
                ("SALVAGE BACKPACK GEAR", ShowSalvage),
                ("REROLL A PERK", ShowReroll),
                ("TRANSMUTE A SET PIECE / " + TransmuteCost + " MATERIALS", ShowTransmute),
                ("RESET THIS HERO'S OVERCLOCK / FREE", () => { EndgameAccount.Respec(chosen); hero.RecalculateEquipment(); SaveLoadout(true); Toast("Overclock points returned"); ShowForge(); }),
                ("BACK", menus.ShowEndgame),
            };
            menus.ShowPanel("ENDGAME / THE FORGE",
                EndgameAccount.Materials + " materials" + (eligible ? "" : "  •  reach level 30 and finish the campaign to use the forge") +
                "\n\nUpgrade level-30 Legendary, Mythic and Perfected gear: Tier I +4%, Tier II +8%, Tier III +12% base stats (life, armor, power, cooldown reduction). " +
                "Rarity, level, set membership, set bonuses and perks never change. No failure, no item loss." +
                "\n\nNext milestones: " + EndgameEconomy.NextMilestones(), options, "eli");
        }
        /// <summary>
        /// Yields items lazily from the live collections in a fixed order: equipped, then backpack,
        /// then stash. Slot keys get underscores turned into spaces, so "ring_left" shows as
        /// "equipped ring left".
        /// </summary>
        IEnumerable<(Item item, string where)> OwnedGear()
        {
            foreach (var kv in hero.equipped) yield return (kv.Value, "equipped " + kv.Key.Replace("_", " "));
            foreach (var it in hero.backpack) yield return (it, "backpack");
            foreach (var it in hero.stash) yield return (it, "stash");
        }
        /// <summary>
        /// Lists only gear that GearTiers.Eligible accepts. Items at MaxTier show as final instead
        /// of with a next-step cost.
        /// </summary>
        void ShowUpgradeList()
        {
            var options = new List<(string, Action)> { ("BACK", ShowForge) };
            int shown = 0;
            foreach (var it in OwnedGear())
            {
                var (item, where) = it;
                if (!GearTiers.Eligible(item)) continue;
                string next = item.tier >= GearTiers.MaxTier ? "TIER III / FINAL"
                    : GearTiers.TierName(item.tier) + " → " + GearTiers.TierName(item.tier + 1) + " / " + GearTiers.StepCost(item, item.tier + 1);
                options.Add((item.name + " / " + where + " / " + next, () => ShowUpgrade(item)));
                shown++;
            }
            menus.ShowPanel("FORGE / UPGRADE GEAR", EndgameAccount.Materials + " materials\n" +
                (shown == 0 ? "No eligible gear. Tiers need item level 30 and Legendary, Mythic or Perfected rarity."
                    : "Weapon 100 / 200 / 280, armor 70 / 140 / 200, offhand and jewelry 60 / 120 / 170 materials per tier."), options, "eli");
        }
        /// <summary>
        /// A non-empty GearTiers.Why result means the item is blocked. In that case the cost is 0
        /// and only BACK is offered.
        /// </summary>
        void ShowUpgrade(Item item)
        {
            string why = GearTiers.Why(item);
            int cost = why.Length == 0 ? GearTiers.StepCost(item, item.tier + 1) : 0;
            int have = EndgameAccount.Materials;
            // The rarity index is clamped to 0..5 before the RarityNames lookup.
            string detail = item.name + "\n" + ItemCatalog.RarityNames[Mathf.Clamp(item.rarity, 0, 5)] + "  •  item level " + item.itemLevel + "  •  "
                + GearTiers.TierName(item.tier) + (item.invested > 0 ? "  •  " + item.invested + " materials invested" : "") + "\n\n";
            if (why.Length > 0) detail += why;
            else detail += GearTiers.Preview(item) + "\n\nCost: " + cost + " materials  •  you have " + have
                + (have < cost ? "\n<color=#ff8a7a>Not enough materials: " + (cost - have) + " more needed.</color>" : "  •  after upgrade " + (have - cost));
            var extra = new List<(string, Action)> { ("BACK", ShowUpgradeList) };
            // The button is added even when materials fall short, only with a different label.
            // GearTiers.Upgrade then supplies the message shown in the toast, and the item is only
            // recalculated and saved on success.
            if (why.Length == 0) extra.Insert(0, (have >= cost ? "CONFIRM UPGRADE / -" + cost + " MATERIALS" : "NEED " + (cost - have) + " MORE MATERIALS", () =>
            {
                if (!EndgameAccount.Eligible(hero)) { Toast("Reach level 30 and finish the campaign first"); ShowUpgrade(item); return; }
                if (GearTiers.Upgrade(item, out string result))
                { hero.RecalculateEquipment(); SaveLoadout(true); sound.Play("loot"); }
                Toast(result);
                ShowUpgrade(item);
            }));
            menus.ShowPanel("FORGE / " + GearTiers.TierName(item.tier) + " UPGRADE", detail, extra, "eli");
        }
        /// <summary>
        /// Offers each class set combined with each loot kind whose slot can hold a set piece, all
        /// at one flat cost.
        /// </summary>
        void ShowForgeSets()
        {
            var options = new List<(string, Action)> { ("BACK", ShowForge) };
            foreach (var set in EndgameLoot.SetsFor(chosen))
                foreach (var kind in ItemCatalog.LootKinds(chosen))
                {
                    if (!EndgameLoot.SetSlot(ItemCatalog.Types[kind].slot)) continue;
                    var setId = J.S(set, "id"); var k = kind;
                    options.Add(("FORGE " + J.S(set, "name") + " / " + ItemCatalog.Types[kind].name + " (Mythic) / " + ForgeSetCost + " MATERIALS", () =>
                    {
                        if (!EndgameAccount.Eligible(hero)) { Toast("Reach level 30 and finish the campaign first"); }
                        else if (EndgameAccount.Materials < ForgeSetCost) { Toast("Need " + (ForgeSetCost - EndgameAccount.Materials) + " more materials"); }
                        else
                        {
                            // The piece goes into the account vault first, and Deliver then moves
                            // it to the backpack. When nothing is delivered, the toast says it is
                            // waiting in the vault.
                            EndgameAccount.Materials -= ForgeSetCost;
                            EndgameAccount.Deposit(EndgameLoot.SetPiece(k, chosen, setId, 4));
                            int delivered = EndgameAccount.Deliver(hero); SaveLoadout(true);
                            Toast(delivered > 0 ? "Forged • added to your backpack" : "Forged • waiting in the vault");
                        }
                        ShowForgeSets();
                    }));
                }
            menus.ShowPanel("FORGE / CLASS SET PIECES",
                EndgameAccount.Materials + " materials. A forged piece is a Tier 0 Mythic set item at item level 30. The Deadnet remains the main source; target a set there for better odds.", options, "eli");
        }
        /// <summary>
        /// Only backpack items with rarity 3 or higher are offered. The loop runs over a copy of
        /// the backpack, so the list is fixed when the panel is built.
        /// </summary>
        void ShowSalvage()
        {
            var options = new List<(string, Action)> { ("BACK", ShowForge) };
            foreach (var it in new List<Item>(hero.backpack))
                if (it.rarity >= 3)
                {
                    // The value is computed when the panel is built, and that same amount is
                    // credited when the option is clicked.
                    var item = it; int value = GearTiers.SalvageValue(item);
                    options.Add(("SALVAGE " + item.name + item.TierTag + " / +" + value + " MATERIALS" + (item.invested > 0 ? " (incl. 60% of tier investment)" : ""), () =>
                    {
                        // The Contains check stops an option that is out of date from paying out
                        // for an item that has already left the backpack.
                        if (hero.backpack.Contains(item) && hero.SellItem(item.uid))
                        { EndgameAccount.Materials += value; SaveLoadout(true); sound.Play("coin"); Toast("Salvaged • +" + value + " materials"); }
                        ShowSalvage();
                    }));
                }
            menus.ShowPanel("FORGE / SALVAGE", EndgameAccount.Materials + " materials. Backpack Legendary 10, Mythic 20, Perfected 30, plus 60% of the materials invested in its tiers. Equipped and stashed gear is protected.",
                options, "eli");
        }
        /// <summary>
        /// Record keys are split on ':' into class and difficulty. An unknown class shows the raw
        /// key, and an unparsable difficulty shows as empty.
        /// </summary>
        public void ShowRecords()
        {
            var data = EndgameAccount.Data();
            string text = "Mythic discoveries: " + J.Arr(data, "mythics").Count + "   •   Perfected discoveries: " + J.Arr(data, "perfected").Count
                + "   •   Prestige: " + J.I(data, "prestige") + "\nHighest Deadnet depth: " + J.I(data, "completed_depth") + "   •   Best Server Slam round: " + J.I(data, "slam_round")
                + "\nProfiles restored: " + J.I(data, "recovered_profiles") + "   •   Attack rounds contained: " + J.I(data, "contained_rounds")
                + "   •   Contracts completed: " + J.I(data, "contracts_completed")
                + "\nNext milestones: " + EndgameEconomy.NextMilestones() + "\n";
            foreach (var kv in J.Obj(data, "records"))
            {
                var rec = J.Obj(kv.Value); string[] parts = kv.Key.Split(':');
                string cls = parts.Length > 0 && GameData.Classes.ContainsKey(parts[0]) ? GameData.Classes[parts[0]].name : kv.Key;
                // The difficulty index is clamped to 0..2, so a key like "x:5" displays difficulty
                // entry 2.
                string diff = parts.Length > 1 && int.TryParse(parts[1], out var d) ? Prefs.Difficulties[Mathf.Clamp(d, 0, 2)] : "";
                // float.MaxValue marks "no times recorded", and the fastest clear is only printed
                // when some time beat it.
                float fastest = float.MaxValue;
                foreach (var t in J.Obj(rec, "times")) fastest = Mathf.Min(fastest, J.F(t.Value));
                text += "\n" + cls + " / " + diff + ": depth " + J.I(rec, "depth") + (fastest < float.MaxValue ? "  (fastest clear " + FormatClock(fastest) + ")" : "");
            }
            menus.ShowPanel("ENDGAME RECORDS", text, new List<(string, Action)> { ("BACK", menus.ShowEndgame) }, "eli");
        }
        public void CollectVault()
        {
            int n = EndgameAccount.Deliver(hero); SaveLoadout(true);
            // With nothing delivered, a non-empty inbox means the backpack is full, and an empty
            // inbox means the vault is empty.
            Toast(n > 0 ? "VAULT • " + n + " items moved to your backpack" : EndgameAccount.Inbox.Count > 0 ? "Make room in your backpack" : "The vault is empty");
            menus.ShowEndgame();
        }
        /// <summary>
        /// Each eligible item shows either that a choice is pending or its next reroll cost. BACK
        /// is added last, below the item options.
        /// </summary>
        void ShowReroll()
        {
            var options = new List<(string, Action)>();
            foreach (var it in OwnedGear())
            {
                var (item, where) = it;
                if (!PerkReroll.Eligible(item)) continue;
                options.Add((item.name + " / " + where + " / " + J.S(EndgameData.Named("perfected_perks", item.perfectedPerk), "name") +
                    (item.rerollOptions.Count > 0 ? " / CHOICE WAITING" : " / " + PerkReroll.Cost(item) + " MATERIALS"), () => ShowRerollItem(item)));
            }
            options.Add(("BACK", ShowForge));
            menus.ShowPanel("FORGE / REROLL A PERFECTED PERK",
                EndgameAccount.Materials + " materials. Reveal two other Perfected perks and keep whichever you prefer, including the current one. " +
                "Cost rises with each reroll of the same item (60, 90, 120...). Tiers, set and stats never change.", options, "eli");
        }
        /// <summary>
        /// There are two states: if revealed options are pending, the player takes one or keeps the
        /// current perk; otherwise the player pays to reveal options.
        /// </summary>
        void ShowRerollItem(Item item)
        {
            var options = new List<(string, Action)>();
            string text = item.name + "\nCurrent: " + PerkReroll.Describe(item.perfectedPerk);
            if (item.rerollOptions.Count > 0)
            {
                foreach (var option in item.rerollOptions)
                {
                    string pick = option;
                    options.Add(("TAKE " + PerkReroll.Describe(option), () =>
                    {
                        PerkReroll.Choose(item, pick);
                        hero.RecalculateEquipment(); SaveLoadout(true);
                        Toast("Perk changed"); ShowReroll();
                    }));
                }
                options.Add(("KEEP " + J.S(EndgameData.Named("perfected_perks", item.perfectedPerk), "name").ToUpperInvariant(),
                    () => { PerkReroll.Choose(item, ""); SaveLoadout(true); ShowReroll(); }));
                text += "\n\nChoose one of the revealed perks or keep the current one. The choice stays saved until you decide.";
            }
            else
            {
                int cost = PerkReroll.Cost(item);
                options.Add((EndgameAccount.Materials >= cost ? "PAY " + cost + " AND REVEAL TWO PERKS" : "NEED " + (cost - EndgameAccount.Materials) + " MORE MATERIALS", () =>
                {
                    // The toast shows the message from Pay whether or not payment succeeded, and
                    // the loadout is only saved on success.
                    if (PerkReroll.Pay(item, out string err)) SaveLoadout(true);
                    Toast(err); ShowRerollItem(item);
                }));
                options.Add(("BACK", ShowReroll));
                text += "\n\nCost: " + cost + " materials  •  you have " + EndgameAccount.Materials;
            }
            menus.ShowPanel("FORGE / REROLL", text, options, "eli");
        }
        // campaign restoration from extraction contracts
        public static int Restoration => J.I(EndgameAccount.Data(), "restoration");
        /// <summary>
        /// Any kind other than "survivors" or "tech" gets the third name.
        /// </summary>
        public static string ContractName(string kind) => kind == "survivors" ? "RESCUE SURVIVORS" : kind == "tech" ? "RECOVER TECHNOLOGY" : "SEAL THE BLEED";
        static string RestorationLine(int level)
        {
            switch (level)
            {
                case 1: return "Shelter Nine raises more tents";
                case 2: return "Penn Quarter's second market reopens";
                case 3: return "Pershing clinic adds a recovery wing";
                case 4: return "the lookout brings more gaming rigs online";
                case 5: return "Chinatown's lanterns and lamps relit";
                default: return "";
            }
        }
        /// <summary>
        /// Counts how many milestone thresholds the banked total has reached. For thresholds 5 and
        /// 10 and a total of 7, the level is 1.
        /// </summary>
        public static int RestorationLevel()
        {
            int level = 0;
            foreach (int t in RestorationMilestones) if (Restoration >= t) level++;
            return level;
        }
        public void ShowContracts()
        {
            var data = EndgameAccount.Data();
            bool eligible = hero != null && EndgameAccount.Eligible(hero);
            var options = new List<(string, Action)>();
            // Contract options only appear for an eligible hero outside Deadnet and Slam runs. The
            // rank and BACK options are always present.
            if (eligible && !InDeadnet && !InSlam)
            {
                foreach (var kind in ContractKinds)
                {
                    string k = kind;
                    options.Add((ContractName(kind) + " / RANK " + contractRank + " / +"
                        + EndgameEconomy.ContractMaterials(contractRank, chosen) + " MATERIALS",
                        () => StartContract(k, contractRank)));
                }
            }
            // Cycles the rank 1 → 2 → 3 → 1.
            options.Add(("CHANGE RANK (NOW " + contractRank + ")", () => { contractRank = contractRank % 3 + 1; ShowContracts(); }));
            // BACK resumes play inside the haven and otherwise returns to the endgame menu.
            options.Add(("BACK", InHaven ? (Action)Resume : menus.ShowEndgame));
            int level = RestorationLevel();
            // RestorationMilestones[level] is read as the next threshold, so the array is walked
            // in order. Once level reaches its length, the refuge counts as fully restored.
            string nextRestoration = level < RestorationMilestones.Length
                ? "Next: " + RestorationLine(level + 1) + " at " + RestorationMilestones[level] + " contracts."
                : "The refuge is fully restored.";
            menus.ShowPanel("RECOVERY CONTRACTS", "Short jobs in Reality Bleed pockets: five rooms, ten minutes, no boss. Rank 1 suits a fresh level-30 hero; higher ranks raise enemy strength and the payout. Each completion banks upgrade materials and one Legendary-or-better item."
                + "\n\nContracts completed: " + J.I(data, "contracts_completed") + "  •  survivors freed / profiles restored: " + J.I(data, "recovered_profiles")
                + "  •  tech recovered: " + J.I(data, "tech_recovered")
                + "\nRestoration level " + level + " of " + RestorationMilestones.Length + ". " + nextRestoration
                + (eligible ? "" : "\n\nReach level 30 and finish the campaign to take contracts."), options, "sam");
        }
        /// <summary>
        /// The rank is clamped to 1..3 and sets the depth to 10, 35 or 60. The seed is random in
        /// 1..999999, because Random.Range excludes its integer upper bound.
        /// </summary>
        public bool StartContract(string kind, int rank)
        {
            rank = Mathf.Clamp(rank, 1, 3);
            int depth = 10 + (rank - 1) * 25;
            int seed = UnityEngine.Random.Range(1, 1000000);
            return StartDeadnet(depth, seed, "", false, kind, rank);
        }
    }
}
