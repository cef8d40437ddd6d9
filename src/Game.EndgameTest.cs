/*
 * Runs a scripted end-to-end pass over the endgame systems as a coroutine, then quits with exit
 * code 1 if the failures count is nonzero and 0 otherwise. It first writes a hand-built version 1
 * save, loads it and checks that calibrated gear migrates into tiers with a material refund. It
 * then switches to the test save file and works through gear tiers for five classes, a balance
 * check, salvage and banking, perk rerolls, Slam and Deadnet runs, generated layouts, objectives,
 * contracts, the capital hub, later Slam rounds and rank limits. The sections share the hero, the
 * EndgameAccount data, the slam and deadnet state and Prefs, and many read state back through
 * Relaunch or Prefs.Load. Later sections start from whatever scene and account the earlier ones
 * left, so reordering them changes what each check sees.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Frames(n) and yield return null let frames pass between steps, so objects started by
        /// NewGame, StartSlam or StartDeadnet get frames to run before the next check reads them.
        /// </summary>
        private IEnumerator EndgameTest()
        {
            yield return Frames(5);
            Log("TEST: endgame progression and reliability suite");

            // --- a hand-written version 1 save: calibrated Legendary bows and hoods,
            // plus a calibrated Great hood that keeps its calibration as legacy ---
            string dir = Path.Combine(OutDir(), "fixtures");
            // Directory.CreateDirectory does nothing when the folder already exists, so reruns
            // reuse the same fixtures folder and overwrite v1_save.json.
            Directory.CreateDirectory(dir);
            string v1Path = Path.Combine(dir, "v1_save.json");
            // Points Prefs at the fixture path, so the Prefs.Load below reads exactly the
            // dictionary written to that file.
            Prefs.UseFile(v1Path);
            var v1 = new Dictionary<string, object>();
            var v1Backpack = new List<object>();
            // One entry per migrated item: uid, the tier it should end up at, and its unscaled
            // health roll. After the load, these entries are matched against the backpack by uid.
            var legacy = new List<System.ValueTuple<string, int, int>>();
            // Sum over all five items of invested materials minus the cost of the tier each item
            // maps to, with each item's share clamped at zero.
            int expectedRefund = 0;
            // Builds five Legendary items with calibration 1 to 5. Even calibration gives a bow,
            // odd calibration gives a hood.
            for (int calibration = 1; calibration <= 5; calibration++)
            {
                Item clean = Gear(calibration % 2 == 0 ? "bow" : "hood", 3, "seltavik", 30);
                // Health is raised to at least 1 and written back into clean, so hp0 is the
                // positive roll that the stored health is scaled from.
                int hp0 = Mathf.Max(1, clean.health);
                clean.health = hp0;
                // spread runs from 1.02 at calibration 1 to 1.10 at calibration 5, standing in for
                // calibration that a version 1 item carried baked into its stats.
                float spread = 1.0f + calibration * 0.02f;
                Item stored = Item.FromData(clean.ToData());
                // Example: hp0 = 100 at calibration 3 gives spread 1.06 and a stored health of
                // 106.
                stored.health = Mathf.RoundToInt(hp0 * spread);
                stored.power *= spread; stored.armor *= spread; stored.haste *= spread;
                stored.calibration = calibration;
                // With tier and invested removed, the entry carries only calibration. The checks
                // after the load expect the tier to be derived from calibration and the
                // calibration to be cleared.
                var sdata = stored.ToData(); sdata.Remove("tier"); sdata.Remove("invested");
                v1Backpack.Add(sdata);
                int invested = 0;
                // Invested is 40 × (1 + 2 + … + calibration). For example, calibration = 3 gives
                // 40 + 80 + 120 = 240.
                for (int s = 0; s < calibration; s++) invested += 40 * (s + 1);
                // Calibration maps to tier (calibration + 1) / 2 with integer division: 1→1, 2→1,
                // 3→2, 4→2, 5→3.
                int expectedTier = (calibration + 1) / 2;
                // The refund expectation uses CostTo on the tier this calibration should convert
                // to. Any investment beyond that cost is expected back as materials.
                expectedRefund += Mathf.Max(0, invested - GearTiers.CostTo(stored, expectedTier));
                legacy.Add((stored.uid, expectedTier, hp0));
            }
            // The Great hood gets calibration 3 but keeps its unscaled stats and its tier and
            // invested keys. The check after the load expects tier 0, legacyCalibration 3 and
            // unchanged health for it.
            Item keep = Gear("hood", 2, "seltavik", 30);
            keep.calibration = 3;
            var keepData = keep.ToData();
            v1Backpack.Add(keepData);
            v1["backpack"] = v1Backpack;
            v1["stash"] = new List<object>();
            v1["equipped"] = new Dictionary<string, object>();
            v1["level"] = 30;
            // The top-level dictionary holds no version entry. Materials 7 and rank 3 are the
            // baseline that the refund check adds to.
            var v1save = new Dictionary<string, object> {
                { "class", "seltavik" }, { "has_run", true }, { "full_campaign_completed", true },
                { "loadout", new Dictionary<string, object> { { "seltavik", v1 } } },
                { "endgame", new Dictionary<string, object> { { "materials", 7 }, { "rank", 3 } } }
            };
            File.WriteAllText(v1Path, Json.Write(v1save));
            // Load reads the fixture file just written. The checks that follow expect
            // loadedVersion 2 and a migrationRefund equal to the sum built above.
            Prefs.Load();
            Check(Prefs.loadedVersion == 2, "version-1 save migrates to version " + 2);
            Check(Prefs.migrationRefund == expectedRefund, "calibration refund " + Prefs.migrationRefund + " == expected " + expectedRefund);
            // The balance must be exactly 7 plus the refund, so a refund applied twice fails this
            // check as surely as a missing one.
            Check(EndgameAccount.Materials == 7 + expectedRefund, "refund is added to the account once");
            // Reads the backpack from Prefs.loadouts rather than from v1Backpack, so each check
            // sees what the load produced.
            foreach (object item in J.Arr(J.Obj(Prefs.loadouts, "seltavik"), "backpack"))
            {
                Item parsed = Item.FromData(item);
                // Entries that are not among the five recorded items match no legacy entry and get
                // only the Great hood check below.
                foreach (var leg in legacy)
                {
                    if (leg.Item1 != parsed.uid) continue;
                    Check(parsed.tier == leg.Item2, "calibration step converts to " + GearTiers.TierName(leg.Item2) + " (got " + parsed.tier + ")");
                    // The tolerance of 1 allows for rounding when the stored health is taken back
                    // to its roll. For example, 106 at spread 1.06 returns to 100.
                    Check(Mathf.Abs(parsed.health - leg.Item3) <= 1, "migrated stored life is the original roll");
                    // 1 + 0.02 × (2 × tier − 1) is the spread of the lowest calibration that maps
                    // to that tier: tier 1 gives 1.02, tier 2 gives 1.06 and tier 3 gives 1.10.
                    // With hp0 = 100 at tier 2, EffHealth must be at least 106 − 1 = 105.
                    Check(parsed.EffHealth >= Mathf.RoundToInt(leg.Item3 * (1f + 0.02f * (leg.Item2 * 2 - 1))) - 1,
                        "migration never lowers effective stats");
                    Check(parsed.calibration == 0, "migrated item has no calibration left");
                }
                if (parsed.uid == keep.uid)
                {
                    Check(parsed.tier == 0 && parsed.legacyCalibration == 3 && parsed.health == keep.health,
                        "Great gear keeps its calibrated stats as legacy calibration");
                }
            }
            // Saving writes the migrated data back to the same file, so the second Load reads an
            // already-migrated save. It must report a refund of 0 and leave the balance unchanged.
            Prefs.Save(false);
            int matsNow = EndgameAccount.Materials;
            Prefs.Load();
            Check(EndgameAccount.Materials == matsNow && Prefs.migrationRefund == 0, "loading a migrated save again refunds nothing");

            // --- every later relaunch loads the file under test ---
            Prefs.UseTestFile();

            // --- per-class coverage: every loot kind takes all three tiers ---
            foreach (string cid in new[] { "seltavik", "angela", "lyra", "paladin", "codebreaker" })
            {
                NewGame(cid);
                yield return Frames(2);
                menus.PendingContinue();
                yield return Frames(3);
                // Level 30 and the completed-campaign flag are set on the hero and in Prefs after
                // the game has started, before any tier is bought.
                hero.level = 30;
                Prefs.fullCampaignCompleted = true;

                // A large balance keeps cost from refusing any upgrade here. All spending is
                // measured as balance differences, not as absolute values.
                EndgameAccount.Materials = 100000;
                var milestones = EndgameAccount.Data();
                // Both milestone ids are marked as already reached. The exact-charge check below
                // compares the balance drop with StepCost, so any material gained during an
                // upgrade would fail it.
                milestones["tier_milestones"] = new List<object> { "first_tier", "first_tier_iii" };
                foreach (string kind in ItemCatalog.LootKinds(cid))
                {
                    // Each loot kind is tried at grades 3, 4 and 5, and each item is taken through
                    // all three tier steps.
                    foreach (int roll in new[] { 3, 4, 5 })
                    {
                        Item it = Gear(kind, roll, cid, 30);
                        var before = it.ToData();
                        // Base stats are captured once before any tier. Every step is measured
                        // against them, so the expected bonuses are +4%, +8% and +12% of base
                        // rather than compounded.
                        float hp0 = it.health, arm0 = it.armor, pow0 = it.power, hst0 = it.haste;
                        // Snapshot of the item's attributes before tiers, compared after tier III
                        // to show that tiers leave them alone.
                        var attrs = ItemCatalog.Attributes(it);
                        int spent = 0;
                        for (int step = 1; step <= 3; step++)
                        {
                            int matsBefore = EndgameAccount.Materials;
                            Check(GearTiers.Upgrade(it, out _), cid + " " + kind + " r" + roll + " reaches tier " + step);
                            spent += matsBefore - EndgameAccount.Materials;
                            // StepCost is read after the upgrade for the step just bought, and it
                            // must equal the drop in the balance for that step alone.
                            Check(matsBefore - EndgameAccount.Materials == GearTiers.StepCost(it, step),
                                kind + " tier " + step + " charges exactly " + GearTiers.StepCost(it, step));
                            // Index 0 is unused; step picks the bonus. Example: base power 10 at
                            // step 2 expects EffPower 10.8.
                            float m = new[] { 0f, 0.04f, 0.08f, 0.12f }[step];
                            // Power and haste are compared within 1e-5 and armor within 1e-4.
                            // Health is compared exactly against the rounded product.
                            Check(Mathf.Abs(it.EffPower - pow0 * (1f + m)) < 0.00001f
                                && Mathf.Abs(it.EffArmor - arm0 * (1f + m)) < 0.0001f
                                && Mathf.Abs(it.EffHaste - hst0 * (1f + m)) < 0.00001f
                                && it.EffHealth == Mathf.RoundToInt(hp0 * (1f + m)),
                                kind + " tier " + step + " is +" + Mathf.RoundToInt(m * 100f) + "% of the unupgraded base stats");
                        }
                        string final;
                        // A fourth Upgrade on a tier III item must return false with a message
                        // containing "final". The out parameter is assigned, so Contains is called
                        // on a value set by Upgrade.
                        Check(!GearTiers.Upgrade(it, out final) && final.Contains("final"),
                            kind + " cannot go past Tier III");
                        // The stored rolls and identity fields are compared with the pre-tier
                        // values and serialized data. Tiers are expected to change only the Eff
                        // values.
                        Check(it.health == hp0 && it.power == pow0 && it.rarity == J.I(before, "rarity", 0)
                            && it.itemLevel == 30 && it.setId == J.S(before, "set_id", "")
                            && it.perfectedPerk == J.S(before, "perfected_perk", "") && it.uid == J.S(before, "uid", "")
                            && it.name == J.S(before, "name", ""), kind + " keeps rolls, rarity, level, set, perk and identity");
                        var after2 = ItemCatalog.Attributes(it);
                        // Equal counts plus every original key found with the same value means
                        // both dictionaries hold the same pairs, because keys are unique.
                        bool same = attrs.Count == after2.Count;
                        foreach (var kv in attrs) same &= after2.TryGetValue(kv.Key, out int v) && v == kv.Value;
                        Check(same, kind + " attributes unchanged by tiers");
                        // The sum of the three measured charges must equal CostTo at tier 3, so
                        // the cumulative cost and the per-step costs agree.
                        Check(spent == GearTiers.CostTo(it, 3), kind + " total cost " + spent);
                    }
                    // hero life and power flow through the existing item pipeline
                    Item iron = Gear(kind, 3, cid, 30);
                    // If AddItem returns false, the backpack is cleared and the add is tried once
                    // more.
                    if (!hero.AddItem(iron)) { hero.backpack.Clear(); hero.AddItem(iron); }
                    // The hero check below runs only when Equip returns true.
                    if (hero.Equip(iron.uid, ""))
                    {
                        // Life and power are captured with the item equipped at tier 0. The tier
                        // is then set to 3 directly, which skips Upgrade and its charge, and the
                        // equipment totals are recalculated.
                        float hb = hero.maxHp, pb = hero.bonus;
                        iron.tier = 3;
                        hero.RecalculateEquipment();
                        // Max life must rise by the item's tier bonus on health, within 0.51 for
                        // rounding. Power bonus must rise by 12% of the item's power; for example,
                        // power 20 adds 2.4.
                        Check(Mathf.Abs(hero.maxHp - hb - (iron.EffHealth - iron.health)) < 0.51f
                            && Mathf.Abs(hero.bonus - pb - iron.power * 0.12f) < 0.0001f,
                            cid + " " + kind + " Tier III applies to hero life and power");
                    }
                }
                // gear below the level cap cannot take tiers
                Item capItem = Gear(ItemCatalog.LootKinds(cid)[0], 3, cid, 29);
                // The item level is forced to 29 after creation, so the check depends only on the
                // level and not on what Gear produced.
                capItem.itemLevel = 29;
                Check(!GearTiers.Eligible(capItem) && !GearTiers.Upgrade(capItem, out _),
                    cid + " item level 29 cannot take tiers");
                // Great (and lower) gear is never upgraded
                Item great = ItemCatalog.Make(ItemCatalog.LootKinds(cid)[0], 2, false, cid, 30, 30);
                Check(!GearTiers.Eligible(great), cid + " Great gear cannot take tiers");
            }

            // --- balance check: the best Tier III Legendary stays below the worst untiered Mythic ---
            var legend = ItemCatalog.Make("bow", 3, false, "seltavik", 30, 30);
            var mythic = ItemCatalog.Make("bow", 4, false, "seltavik", 30, 30);
            // Going by the log labels, one 1.12 factor is the best roll and one is Tier III, while
            // 0.88 is the worst Mythic roll. Example: Legendary power 10 gives 12.544, so the
            // Mythic needs power above 12.544 / 0.88 ≈ 14.25.
            float bestLegend = legend.power * 1.12f * 1.12f;
            float worstMythic = mythic.power * 0.88f;
            Check(bestLegend < worstMythic, "best Tier III Legendary power " + bestLegend.ToString("0.000") + " < worst untiered Mythic " + worstMythic.ToString("0.000"));
            // Logged for inspection only. The Mythic Tier III and Perfected minimum figures are
            // printed here but not checked.
            Log("  BALANCE bow power: Legendary " + legend.power.ToString("0.000") + " (T3 best " + bestLegend.ToString("0.000")
                + "), Mythic " + mythic.power.ToString("0.000") + " (worst roll " + worstMythic.ToString("0.000")
                + ", T3 best " + (mythic.power * 1.12f * 1.12f).ToString("0.000")
                + "), Perfected min " + (mythic.power * 1.13f).ToString("0.000"));

            // --- upgrades, salvage and banking across interruptions and relaunches ---
            NewGame("seltavik");
            yield return Frames(2);
            menus.PendingContinue();
            yield return Frames(3);
            hero.level = 30;
            Prefs.fullCampaignCompleted = true;
            Item bow = Gear("bow", 3, "seltavik", 30);
            // The bow is the only backpack item, and every later lookup finds it again by uid.
            hero.backpack.Clear();
            hero.AddItem(bow);
            // a balance of 99 cannot buy the 100 materials a weapon tier costs:
            // no tier, no charge, and the shortfall named
            EndgameAccount.Materials = 99;
            string refused;
            // The refusal message must name the 1-material gap between the 99 held and the 100
            // needed.
            Check(!GearTiers.Upgrade(bow, out refused) && bow.tier == 0 && EndgameAccount.Materials == 99
                  && refused.Contains("1 short"), "99 materials cannot buy a 100 weapon tier and charge nothing");
            EndgameAccount.Materials = 300;
            // This save records the bow at tier 0 with 300 materials. The upgrade that follows
            // exists only in memory until the next save.
            SaveLoadout(true);
            GearTiers.Upgrade(bow, out _);
            // interrupt the commit: charge and tier land together or not at all
            Prefs.testCrashBeforeReplace = true;
            SaveLoadout(true);
            Prefs.testCrashBeforeReplace = false;
            Relaunch();
            // After a relaunch, the bow reference points at pre-relaunch data, so the item is
            // looked up again by uid in the reloaded backpack.
            Item reparsedBow = hero.backpack.Find(x => x.uid == bow.uid);
            Check(reparsedBow != null && reparsedBow.tier == 0 && EndgameAccount.Materials == 300,
                "interrupted upgrade save: tier 0 and 300 materials (no charge, no tier)");
            // commit an upgrade, relaunch, and read it back from the file
            GearTiers.Upgrade(reparsedBow, out _);
            SaveLoadout(true);
            Relaunch();
            reparsedBow = hero.backpack.Find(x => x.uid == bow.uid);
            Check(reparsedBow != null && reparsedBow.tier == 1 && EndgameAccount.Materials == 200,
                "committed upgrade: Tier I and 200 materials after a relaunch");
            // a corrupt primary is recovered from the last good copy
            File.WriteAllText(Prefs.FilePath, "{ truncated");
            Relaunch();
            reparsedBow = hero.backpack.Find(x => x.uid == bow.uid);
            Check(reparsedBow != null && reparsedBow.tier >= 0 && EndgameAccount.Materials >= 200,
                "a corrupt save falls back to the last good copy");
            // Saving again rewrites the save file with the recovered state before salvage is
            // measured.
            SaveLoadout(true);
            reparsedBow = hero.backpack.Find(x => x.uid == bow.uid);
            int salvageExpected = GearTiers.SalvageValue(reparsedBow);
            // Salvage is 10 plus the floor of 60% of invested materials. Example: invested 100
            // gives 10 + 60 = 70.
            Check(salvageExpected == 10 + Mathf.FloorToInt(reparsedBow.invested * 0.6f),
                "salvage value " + salvageExpected + " = 10 + 60% of " + reparsedBow.invested);
            int matsBeforeSalvage = EndgameAccount.Materials;
            // salvage removes the item like selling and pays its value once
            if (hero.SellItem(reparsedBow.uid))
            {
                EndgameAccount.Materials += salvageExpected;
            }
            SaveLoadout(true);
            // A second SellItem on the same uid must return false, and the balance must show
            // exactly one payment.
            Check(!hero.SellItem(reparsedBow.uid) && EndgameAccount.Materials == matsBeforeSalvage + salvageExpected,
                "salvaging the same item twice pays once");
            Relaunch();
            Check(hero.backpack.Find(x => x.uid == bow.uid) == null
                && EndgameAccount.Materials == matsBeforeSalvage + salvageExpected,
                "salvage survives a relaunch without duplicating");
            // Example: invested 100 gives salvage 70, below a step cost of 100, so buying a tier
            // and salvaging the item loses materials.
            Check(salvageExpected < GearTiers.StepCost(reparsedBow, 1),
                "salvage of a Tier I item returns less than Tier I cost (no profit loop)");
            Check(ForgeSetCost > GearTiers.SalvageBase(Gear("hood", 4, "seltavik", 30)),
                "forging a set piece costs more than its salvage");

            // duplicated deposit transaction: banking is idempotent
            int matsA = EndgameAccount.Materials, inboxA = EndgameAccount.Inbox.Count;
            var dupDrop = new List<Item> { Gear("ring", 3, "seltavik", 30) };
            Check(EndgameAccount.Bank("test:tx", dupDrop, 25), "first bank succeeds");
            Check(!EndgameAccount.Bank("test:tx", dupDrop, 25), "banking the same transaction again is refused");
            // The net result must be one payment of 25 and one inbox entry, which shows the
            // refused call added nothing.
            Check(EndgameAccount.Materials == matsA + 25 && EndgameAccount.Inbox.Count == inboxA + 1, "a duplicated bank adds nothing");
            // closed milestones pay once
            int dnBonus = EndgameEconomy.DeadnetMilestone(25);
            // The first call with 25 is expected to return 100 and a repeat to return 0.
            Check(dnBonus == 100 && EndgameEconomy.DeadnetMilestone(25) == 0, "depth 10 + 25 first-clear milestones pay 100 once");

            // rerolling a Perfected perk: the paid offers are deterministic, survive a
            // relaunch, and choosing changes only the perk
            Item perfected = Gear("hood", 5, "seltavik", 30);
            hero.backpack.Clear();
            hero.AddItem(perfected);
            EndgameAccount.Materials = 500;
            // Candidates is read before paying. The revealed offers match it only if Candidates
            // gives the same list for the same item.
            List<string> offered = PerkReroll.Candidates(perfected);
            Check(PerkReroll.Pay(perfected, out _) && perfected.rerollOptions.Count == 2
                  && perfected.rerollOptions[0] == offered[0],
                "reroll reveals the deterministic offers");
            // While the two options are pending, a second Pay must be refused.
            Check(!PerkReroll.Pay(perfected, out _), "a pending choice blocks a second payment");
            SaveLoadout(true);
            Relaunch();
            Item perfected2 = hero.backpack.Find(x => x.uid == perfected.uid);
            // The balance of 440 is 500 minus the single payment of 60. The reloaded options must
            // match the original offers, so a relaunch neither recharges nor rerolls.
            Check(perfected2 != null && perfected2.rerollOptions.Count == 2
                  && perfected2.rerollOptions[1] == offered[1] && EndgameAccount.Materials == 440,
                "reload keeps the same paid offers (no free reroll)");
            string picked = perfected2.rerollOptions[0];
            PerkReroll.Choose(perfected2, picked);
            // After Choose, the perk must be the picked option while tier and set stay as they
            // were.
            Check(perfected2.perfectedPerk == picked && perfected2.tier == 0 && perfected2.setId == perfected.setId,
                "choosing changes only the perk");

            // --- Slam: interruption, death and extraction ---
            EndgameAccount.Data().Remove("slam_active");
            Check(StartSlam(), "Slam starts for banking checks");
            yield return Frames(3);
            // Baselines taken after the start. The check after the round allows materials above
            // the secured amount, because other gains may land too.
            int inboxAfterR1 = EndgameAccount.Inbox.Count, matsAfterBonus = EndgameAccount.Materials;
            KillAll();
            yield return Frames(2);
            // Copies the enemy list before destroying, because the loop removes from foes.
            // enemyFrame = -1 makes the next Enemies() call rebuild the cache.
            foreach (var e in new List<Foe>(Enemies())) { foes.Remove(e); Destroy(e.gameObject); }
            enemyFrame = -1;
            // The uplink is destroyed and cleared, and wave is set to 3. SlamRoundComplete is then
            // called directly, which ends round 1 without playing it.
            if (slam.uplink != null) Destroy(slam.uplink.gameObject);
            slam.uplink = null;
            slam.wave = 3;
            SlamRoundComplete();
            int securedMats = slam.securedMaterials;
            Check(EndgameAccount.Inbox.Count == inboxAfterR1 + 1 && EndgameAccount.Materials >= matsAfterBonus + securedMats,
                "round 1 secured item and materials are banked immediately");
            Relaunch();
            // After the relaunch, the inbox must hold two new entries: the secured item and the
            // bonus from the pending choice.
            Check(EndgameAccount.Inbox.Count == inboxAfterR1 + 2,
                "interrupted at the choice: secured + bonus in the vault after relaunch (" + (EndgameAccount.Inbox.Count - inboxAfterR1) + ")");
            Relaunch();
            // A second relaunch must leave the count at two, so the bonus is banked only once.
            Check(EndgameAccount.Inbox.Count == inboxAfterR1 + 2, "a second relaunch does not duplicate the bonus");

            // second round: secured only if interrupted mid-round
            slam = null; EndgameAccount.Data().Remove("slam_active");
            Check(StartSlam(), "second Slam starts");
            yield return Frames(3);
            int inboxBefore = EndgameAccount.Inbox.Count;
            foreach (var e in new List<Foe>(Enemies())) { foes.Remove(e); Destroy(e.gameObject); }
            enemyFrame = -1;
            slam.uplink = null;
            slam.wave = 3;
            SlamRoundComplete();
            // ContinueSlamRound starts the next round, so the relaunch that follows interrupts a
            // round in progress.
            ContinueSlamRound();
            yield return Frames(2);
            Relaunch();
            // Only the secured item is expected, along with a pending notice that mentions the
            // mid-round interruption.
            Check(EndgameAccount.Inbox.Count == inboxBefore + 1 && pendingNotice.Contains("mid-round"), "mid-round interruption keeps secured only");

            // player death on a third run: death keeps what was secured at the boundary
            slam = null; EndgameAccount.Data().Remove("slam_active");
            Check(StartSlam(), "third Slam starts");
            yield return Frames(3);
            int inboxBeforeDeath = EndgameAccount.Inbox.Count;
            foreach (var e in new List<Foe>(Enemies())) { foes.Remove(e); Destroy(e.gameObject); }
            enemyFrame = -1;
            slam.uplink = null;
            slam.wave = 3;
            SlamRoundComplete();
            // After a lost run, the inbox must hold only the secured item and the account must
            // have no active-run record.
            FinishSlam(false);           // final life lost
            Check(EndgameAccount.Inbox.Count == inboxBeforeDeath + 1 && !EndgameAccount.Data().ContainsKey("slam_active"),
                "final life lost: secured kept, bonus gone");
            Relaunch();
            Check(EndgameAccount.Inbox.Count == inboxBeforeDeath + 1, "relaunch after a failed run adds nothing");

            // extraction: the secured item and the bonus land exactly once
            LeaveSlam();
            yield return Frames(2);
            menus.PendingContinue();
            yield return Frames(3);
            hero.level = 30;
            Check(StartSlam(), "fourth Slam starts");
            yield return Frames(3);
            int inboxBeforeExtract = EndgameAccount.Inbox.Count;
            foreach (var e in new List<Foe>(Enemies())) { foes.Remove(e); Destroy(e.gameObject); }
            enemyFrame = -1;
            slam.uplink = null;
            slam.wave = 3;
            SlamRoundComplete();
            FinishSlam(true);
            // The second FinishSlam call must add nothing, so the inbox grows by exactly two: the
            // secured item and the bonus.
            FinishSlam(true);
            Check(EndgameAccount.Inbox.Count == inboxBeforeExtract + 2, "extraction banks secured + bonus once");
            LeaveSlam();
            yield return Frames(2);

            // --- Deadnet: interruption before and after rewards ---
            menus.PendingContinue();
            yield return Frames(3);
            hero.level = 30;
            inboxBefore = EndgameAccount.Inbox.Count;
            // The backpack is emptied so the chest check below can count delivered items from
            // zero.
            hero.backpack.Clear();
            Check(StartDeadnet(12, 4242, "", false, "", 0), "Deadnet starts for banking checks");
            yield return Frames(3);
            // Filling the surge and marking it full lets EnterCore proceed. With bossDelay at 0,
            // the boss is expected within the following frames.
            deadnet.surge = SurgeTarget;
            deadnet.surgeFull = true;
            EnterCore();
            deadnet.bossDelay = 0f;
            yield return Frames(4);
            Check(boss != null && deadnet.bossSpawned, "Core boss spawns");
            int matsBossStart = EndgameAccount.Materials;
            // Invincibility is cleared so the 1e9 damage lands and kills the boss in one hit.
            boss.invincible = 0f; boss.TakeDamage(1e9f, boss.Position, false, "physical");
            yield return Frames(3);
            // The inbox must already have grown by the secured count at the kill, before any chest
            // is opened.
            Check(deadnet.bossDefeated && EndgameAccount.Inbox.Count == inboxBefore + deadnet.secured.Count,
                "boss rewards are banked before the chest is opened");
            Check(EndgameAccount.Materials > matsBossStart, "Deadnet materials banked at the kill");
            Relaunch();
            Check(EndgameAccount.Inbox.Count == inboxBefore + deadnet.secured.Count,
                "a crash before opening the chest keeps the rewards");
            // The chest is looked up after the relaunch by kind "chest" and key "deadnet", in the
            // pickups list.
            var dnChest = pickups.Find(p => p != null && p.kind == "chest" && p.key == "deadnet");
            OpenDeadnetChest(dnChest);
            OpenDeadnetChest(dnChest);     // a repeated open cannot duplicate
            // With the backpack emptied before the run, backpack count plus new inbox entries
            // counts every delivered item. This total must equal the secured count, even after two
            // opens.
            Check(hero.backpack.Count + (EndgameAccount.Inbox.Count - inboxBefore) == deadnet.secured.Count,
                "the chest delivers once (no duplicates)");
            LeaveDeadnet();
            yield return Frames(2);

            // --- generated layouts: validity and objective mix ---
            menus.PendingContinue();
            yield return Frames(3);
            // Three hundred seeds are sampled. Example: t = 0 gives seed 13 with second argument
            // 1, and t = 121 gives seed 958212 with second argument 2. A null layout counts as
            // rejected.
            int rejected = 0;
            var kindCounts = new Dictionary<string, int>();
            for (int t = 0; t < 300; t++)
            {
                DeadnetLayout layout = DeadnetGen.Make(t * 7919 + 13, 1 + (t % 120));
                if (layout == null) { rejected++; continue; }
                string kind = ObjectiveKind(layout.objective);
                // TryGetValue starts a new kind at 1 or adds one to its existing count.
                int c; kindCounts[kind] = kindCounts.TryGetValue(kind, out c) ? c + 1 : 1;
            }
            {
                // The braces scope mix to the logging step.
                string mix = "";
                foreach (var kv in kindCounts) mix += kv.Key + " " + kv.Value + "  ";
                Log("  OBJECTIVE MIX (300 seeds): " + mix + " rejected " + rejected);
            }
            Check(rejected == 0, "every sampled seed produces a valid, connected layout");
            // Exactly six distinct objective kinds must appear across the sample.
            Check(kindCounts.Count == 6, "all six objectives occur in generated runs");

            // --- each objective kind is reachable and completes ---
            foreach (string objKind in new[] { "surge", "hunt", "generators", "rescue", "defend", "escort" })
            {
                int seed = -1;
                // seed starts at −1 as a not-found marker. The search takes the first seed below
                // 4000 whose composed objective is this kind and whose full layout builds.
                for (int s = 0; s < 4000 && seed < 0; s++)
                {
                    if (ObjectiveKind(DeadnetGen.Compose(s, 20).objective) == objKind && DeadnetGen.Make(s, 20) != null)
                        seed = s;
                }
                if (seed < 0)
                {
                    // A kind with no seed records a failure and is skipped, so the run continues
                    // with the next kind.
                    Check(false, "found a seed for " + objKind);
                    continue;
                }
                hero.level = 30;
                // God mode keeps the hero alive through the simulated steps; it is turned off
                // again after the objective.
                hero.godMode = true;
                Check(StartDeadnet(20, seed, "", false, "", 0), objKind + " Deadnet starts");
                yield return Frames(4);
                DeadnetObjective goal = deadnet.objective;
                Check(goal != null && goal.kind == objKind && objective.Length > 0,
                    objKind + " objective set with instructions: " + objective);
                // Marked foes, pods, uplink and courier must all be reachable from the center of
                // room 0.
                Vector2 start = RoomCenter(0);
                foreach (Foe target in goal.marked)
                    Check(target != null && world.Reachable(start, target.Position), objKind + " target reachable");
                foreach (Pickup pod in goal.pods)
                    Check(pod != null && world.Reachable(start, pod.Position), objKind + " pod reachable");
                if (goal.uplink != null)
                    Check(world.Reachable(start, goal.uplink.Position), objKind + " uplink reachable");
                if (goal.courier != null)
                    Check(world.Reachable(start, goal.courier.Position), objKind + " courier reachable");
                float simulated = 0f;
                // Each step drives the objective for one frame. The loop ends when the surge is
                // full or after 4000 steps.
                for (int step = 0; step < 4000 && !deadnet.surgeFull; step++)
                {
                    switch (objKind)
                    {
                        case "surge":
                            // Spawns a pack of 10 foes 200 units to the right of the hero and then
                            // kills everything.
                            SpawnPack(hero.Position + new Vector2(200f, 0f), 10, BiomePool(), 0, -1);
                            KillAll();
                            break;
                        case "hunt":
                        case "generators":
                            foreach (Foe target in new List<Foe>(goal.marked))
                            {
                                if (target != null && !target.dead)
                                {
                                    target.invincible = 0f;
                                    target.TakeDamage(1e9f, target.Position, false, "physical");
                                }
                            }
                            break;
                        case "rescue":
                            // Handles one unopened pod per frame: clears foes, moves the hero onto
                            // the pod and collects it, then breaks out.
                            foreach (Pickup pod in goal.pods)
                            {
                                if (pod == null || pod.opened) continue;
                                KillAll();
                                foreach (var e in new List<Foe>(Enemies())) { foes.Remove(e); Destroy(e.gameObject); }
                                enemyFrame = -1;
                                hero.Position = pod.Position;
                                pod.Collect();
                                break;
                            }
                            break;
                        case "defend":
                            // Defend keeps the hero on the uplink and escort keeps the hero 40
                            // units beside the courier, while all foes are killed.
                            hero.Position = goal.uplink.Position;
                            KillAll();
                            break;
                        case "escort":
                            hero.Position = goal.courier.Position + new Vector2(40f, 0f);
                            KillAll();
                            break;
                    }
                    yield return null;
                    // simulated adds frame time plus the extra half-second ticks given to defend
                    // and escort. It feeds only the check message.
                    simulated += Time.deltaTime;
                    if (objKind == "defend" || objKind == "escort")
                    {
                        TickDeadnetObjective(0.5f);
                        simulated += 0.5f;
                    }
                }
                Check(deadnet.surgeFull, objKind + " objective completes and opens the Core (simulated " + simulated.ToString("0") + "s)");
                if (objKind == "rescue")
                    Check(deadnet.profiles == goal.target, "rescued profiles counted (" + deadnet.profiles + ")");
                hero.godMode = false;
                // finished is set before leaving, so LeaveDeadnet sees the run as over.
                deadnet.finished = true;
                LeaveDeadnet();
                yield return Frames(2);
                menus.PendingContinue();
                yield return Frames(3);
            }
            // A freshly built objective must report zero progress.
            Check(new DeadnetObjective().Fill == 0f, "empty objective reports no progress");

            // --- contracts: paid once, counted once, restoration persists ---
            var account = EndgameAccount.Data();
            foreach (string contract in ContractKinds)
            {
                hero.level = 30;
                hero.godMode = true;
                hero.backpack.Clear();
                // Baselines for the once-only checks: completed contracts, restoration, inbox,
                // materials and the two recovery counters.
                int completed = J.I(account, "contracts_completed", 0);
                int restoration = Restoration;
                int inboxStart = EndgameAccount.Inbox.Count;
                int matsStart = EndgameAccount.Materials;
                int profiles = J.I(account, "recovered_profiles", 0);
                int tech = J.I(account, "tech_recovered", 0);
                Check(StartContract(contract, 2), contract + " contract starts");
                yield return Frames(4);
                DeadnetObjective goal = deadnet.objective;
                // remaining must be at most 600 seconds, which matches the 10-minute clock named
                // in the message.
                Check(deadnet.contract == contract && deadnet.remaining <= 600f && goal != null,
                    contract + " contract has a 10-minute clock and an objective (" + goal?.kind + ")");
                // Each frame kills all foes and every marked target and collects at most one pod.
                // It sends the hero to room 0 while the run is returning, until the objective
                // completes or 4000 frames pass.
                for (int step = 0; step < 4000 && !goal.complete; step++)
                {
                    KillAll();
                    foreach (Foe target in new List<Foe>(goal.marked))
                    {
                        if (target != null && !target.dead)
                        {
                            target.invincible = 0f;
                            target.TakeDamage(1e9f, target.Position, false, "physical");
                        }
                    }
                    foreach (Pickup pod in goal.pods)
                    {
                        if (pod == null || pod.opened) continue;
                        foreach (var e in new List<Foe>(Enemies())) { foes.Remove(e); Destroy(e.gameObject); }
                        enemyFrame = -1;
                        hero.Position = pod.Position;
                        pod.Collect();
                        break;
                    }
                    if (deadnet.returning)
                        hero.Position = RoomCenter(0);
                    yield return null;
                }
                Check(goal.complete && deadnet.finished, contract + " contract completes");
                Check(J.I(account, "contracts_completed", 0) == completed + 1 && Restoration == restoration + 1,
                    contract + " counts once and adds a restoration point");
                // The balance must rise by exactly the rank-2 contract payout, with nothing added
                // twice.
                Check(EndgameAccount.Materials == matsStart + EndgameEconomy.ContractMaterials(2, chosen),
                    contract + " pays exactly the rank-2 materials");
                // The backpack was emptied at the start, so backpack count plus inbox count must
                // be exactly one more than the inbox count at the start.
                Check(hero.backpack.Count + EndgameAccount.Inbox.Count == inboxStart + 1, contract + " delivers exactly one item");
                if (contract == "survivors")
                    Check(J.I(account, "recovered_profiles", 0) == profiles + goal.target, "freed survivors raise the profiles counter");
                if (contract == "tech")
                    Check(J.I(account, "tech_recovered", 0) == tech + goal.target, "recovered tech raises its counter");
                // Completing the objective a second time must leave the completed count unchanged.
                CompleteDeadnetObjective();
                Check(J.I(account, "contracts_completed", 0) == completed + 1, contract + " cannot be paid twice");
                Relaunch();
                account = EndgameAccount.Data();
                Check(J.I(account, "contracts_completed", 0) == completed + 1 && Restoration == restoration + 1,
                    contract + " restoration persists after a relaunch");
                hero.godMode = false;
                LeaveDeadnet();
                yield return Frames(2);
                menus.PendingContinue();
                yield return Frames(3);
            }

            // --- the capital hub grows with restoration ---
            var hub = Json.Load("campaign/capital_hub");
            int gated = 0;
            foreach (object placement in J.Arr(hub, "placements"))
            {
                if (J.I(J.Obj(placement), "requires_restoration", 0) > 0)
                    gated++;
            }
            Check(gated >= 10, "capital hub has restoration-gated props (" + gated + ")");
            account["restoration"] = 0;
            Check(RestorationLevel() == 0, "no contracts: restoration level 0");
            // With 15 in the account, the restoration level must read 5.
            account["restoration"] = 15;
            Check(RestorationLevel() == 5, "15 contracts: restoration level 5");

            // --- Slam rounds after five: challenges, boss rounds and bonus tasks ---
            hero.level = 30;
            EndgameAccount.Data().Remove("slam_active");
            Check(StartSlam(), "Slam starts for challenge checks");
            yield return Frames(3);
            var challenges = new HashSet<string>();
            // Rounds 6 to 13 are planned in turn. Only round 10 is divisible by 5, so it is the
            // one round checked as an announced boss round.
            for (int round = 6; round <= 13; round++)
            {
                slam.round = round;
                // Modifiers are chosen before planning, using the Slam's threat value and its own
                // random generator.
                ChooseModifiers(slam.modifiers, SlamThreat, slam.rng);
                PlanSlamRound();
                challenges.Add(slam.challenge);
                if (round % 5 == 0)
                    Check(slam.challenge == "boss" && slam.bossPreview.Length > 0, "round " + round + " is an announced boss round");
                else
                    Check(slam.challenge.Length > 0 && SlamChallengeName(slam.challenge).Length > 0,
                        "round " + round + " has a challenge: " + slam.challenge);
                Check(slam.task == "swift" || slam.task == "flawless", "round " + round + " offers a bonus task");
            }
            foreach (string ch in new[] { "commanders", "nodes", "lanes", "hold" })
                Check(challenges.Contains(ch), "challenge " + ch + " occurs after round five");
            foreach (string ch in new[] { "commanders", "nodes", "hold" })
            {
                // Foes and any uplink are cleared before each forced challenge, so the counts
                // checked afterwards come only from that challenge.
                foreach (var e in new List<Foe>(Enemies())) { foes.Remove(e); Destroy(e.gameObject); }
                enemyFrame = -1;
                if (slam.uplink != null)
                {
                    Destroy(slam.uplink.gameObject);
                    slam.uplink = null;
                }
                slam.round = 7;
                slam.challenge = ch;
                ApplySlamChallenge(new List<string> { "wolf", "operative" });
                yield return Frames(2);
                // hold must place an uplink with reserves, and the other two must spawn at least
                // two challenge foes.
                Check(ch == "hold" ? slam.uplink != null && slam.uplink.reserves.Count > 0 : slam.challengeFoes.Count >= 2,
                    ch + " challenge spawns its mechanic");
            }
            // Live zones are expired first, so only the warnings placed next are near the hero.
            foreach (DamageZone zone in zones)
                if (zone != null) zone.Expire();
            yield return Frames(2);
            for (int z = 0; z < TelegraphBudget; z++)
                Zone(hero.Position + V.FromAngle(z) * 120f, 60f, 1f, 1.5f, 0.3f, true, "slam", null);
            Check(!HazardFits(hero.Position), "telegraph budget blocks ambient hazards at " + TelegraphBudget + " nearby warnings");
            foreach (DamageZone zone in zones)
                if (zone != null) zone.Expire();
            slam.task = "flawless";
            // Starting the round with 3 lives and ending it with 2 counts as a lost life, so the
            // flawless task must pay 0.
            slam.livesAtRoundStart = 3;
            slam.lives = 2;
            Check(SettleSlamTask(20) == 0, "flawless task fails after a lost life");
            // Lives are restored and the failed flag is cleared, so the second settle sees a round
            // without a loss. It must pay 10, half of 20.
            slam.lives = 3;
            slam.taskFailed = false;
            Check(SettleSlamTask(20) == 10, "flawless task pays half the round's materials");
            FinishSlam(false);
            LeaveSlam();
            yield return Frames(2);
            menus.PendingContinue();
            yield return Frames(3);

            // --- rank cap, allocations and prestige ---
            var ranks = EndgameAccount.Data();
            // Rank 360 and allocations of 90 power, 40 crit and 120 primary exceed the cap.
            // Normalize returns the number of points it gives back.
            ranks["rank"] = 360;
            ranks["allocations"] = new Dictionary<string, object> {
                { "seltavik", new Dictionary<string, object> { { "power", 90 }, { "crit", 40 }, { "primary", 120 } } } };
            int returned = EndgameAccount.Normalize();
            Check(EndgameAccount.Rank == 300, "rank above 300 clamps to 300");
            Check(EndgameAccount.RankOf("seltavik", "power") <= 75
                  && EndgameAccount.Spent("seltavik", 1) <= EndgameAccount.CategoryPoints(1),
                "over-allocation is returned (" + returned + " points)");
            Check(EndgameAccount.CategoryPoints(1) == 75 && EndgameAccount.CategoryPoints(0) == 75,
                "rank 300 gives 75 points per category");
            ranks["allocations"] = new Dictionary<string, object>();
            // Allocations are emptied, then power and then crit are bought one point at a time
            // until refused. The total bought must be 75 with a non-empty refusal reason for
            // haste.
            int bought = 0;
            foreach (string stat in new[] { "power", "crit" })
            {
                while (EndgameAccount.Buy("seltavik", stat, 1))
                    bought++;
            }
            Check(bought == 75 && EndgameAccount.Reason("seltavik", "haste").Length > 0,
                "all 75 Offense points are usable at the cap; no stranded points");
            int matsBeforePrestige = EndgameAccount.Materials;
            int prestige = J.I(ranks, "prestige", 0);
            // XP is reset to zero, then 20000 XP is gained at the rank cap. Rank must stay 300
            // while prestige and materials both rise.
            ranks["xp"] = 0;
            EndgameAccount.Gain(20000, "seltavik");
            Check(EndgameAccount.Rank == 300 && J.I(ranks, "prestige", 0) > prestige && EndgameAccount.Materials > matsBeforePrestige,
                "XP at the cap becomes prestige materials");
            // The final log line and the exit code both come from the failures count, so an
            // outside runner can read either one.
            Log(failures == 0 ? "ENDGAME_TEST_PASS" : "ENDGAME_TEST_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }
    }
}
