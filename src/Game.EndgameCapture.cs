/*
 * Drives a scripted endgame screenshot tour. It starts a fresh campaign and forces hero and
 * account state to late-game values. It then opens the forge, inventory and contract screens, runs
 * four Deadnet objective kinds, two Slam round kinds, a tech contract and a restored haven, and
 * captures a named shot after each. Each stage waits frames or seconds before Shot, and returns to
 * the hub through Leave… plus PendingContinue before the next begins. The failures counter decides
 * the logged verdict and the exit code. AllRows separately flattens narrative catalog entries into
 * path-tagged rows.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Lazy iterator yielding a dotted path, the row object, and a postgame flag for every
        /// array entry in the dialogue, scene, boss and arc sections.
        /// </summary>
        private IEnumerable<(string path, Dictionary<string, object> node, bool inPostgame)> AllRows()
        {
            foreach (string section in new[] { "events" }) foreach (var pair in J.Obj(NarrativeCatalog.Obj("dialogue"), section)) foreach (object item in J.Arr(pair.Value)) yield return ($"dialogue.{pair.Key}", J.Obj(item), false);
            // The flag is true for any key that NarrativeCatalog.FieldScene rejects, in both
            // scenes and postgame_scenes, not just the postgame section.
            foreach (string section in new[] { "scenes", "postgame_scenes" }) foreach (var pair in J.Obj(NarrativeCatalog.Obj("dialogue"), section)) foreach (object item in J.Arr(pair.Value)) yield return ($"{section}.{pair.Key}", J.Obj(item), !NarrativeCatalog.FieldScene(pair.Key));
            Dictionary<string, object> boss = NarrativeCatalog.Obj("boss_story70");
            // Both boss sections share the "boss." prefix, so one key present in each yields
            // identical paths.
            foreach (string section in new[] { "events", "postgame_events" }) foreach (var pair in J.Obj(boss, section)) foreach (object item in J.Arr(pair.Value)) yield return ($"boss.{pair.Key}", J.Obj(item), false);
            foreach (var pair in StoryArcs.Beats) foreach (object item in J.Arr(pair.Value)) yield return ($"arc.{pair.Key}", J.Obj(item), false);
        }
        private IEnumerator EndgameCapture()
        {
            yield return Frames(5); Prefs.difficulty = 1; NewGame("seltavik");
            yield return Frames(2); menus.PendingContinue();
            yield return Frames(4);
            hero.level = 30; Prefs.fullCampaignCompleted = Prefs.campaignComplete = true;
            // All four counters are zeroed, then two are raised to 2 on the next line;
            // recovered_profiles and tech_recovered stay 0.
            foreach (string key in new[] { "contracts_completed", "restoration", "recovered_profiles", "tech_recovered" }) EndgameAccount.Data()[key] = 0;
            EndgameAccount.Data()["contracts_completed"] = 2; EndgameAccount.Data()["restoration"] = 2; EndgameAccount.Data()["rank"] = 120;
            // Clearing both collections first means only the gear created here appears in the
            // shots.
            hero.backpack.Clear(); hero.equipped.Clear(); Item bow = Gear("bow", 3, "seltavik", 30); bow.tier = 2; bow.invested = 300; hero.equipped["weapon"] = bow; Item hood = Gear("hood", 4, "seltavik", 30); hood.tier = 1; hood.invested = 70; hero.equipped["head"] = hood; Item armor = Gear("armor", 5, "seltavik", 30); hero.equipped["body"] = armor;
            foreach (string slot in new[] { "gloves", "boots", "ring", "amulet" }) hero.AddItem(Gear(slot, slot == "ring" ? 4 : 3, "seltavik", 30));
            // Materials goes from 120 to 900 between two ShowUpgrade(bow) calls, so eg_03 and
            // eg_04 show the same upgrade at two material amounts.
            hero.backpack[0].tier = 3; hero.backpack[0].invested = 330; hero.RecalculateEquipment(); EndgameAccount.Materials = 120; SaveLoadout(true); ShowForge(); yield return Seconds(.4f); yield return Shot("eg_01_forge", true); ShowUpgradeList(); yield return Seconds(.3f); yield return Shot("eg_02_upgrade_list", true); ShowUpgrade(bow); yield return Seconds(.3f); yield return Shot("eg_03_upgrade_short", true); EndgameAccount.Materials = 900; ShowUpgrade(bow); yield return Seconds(.3f); yield return Shot("eg_04_upgrade_preview", true); ShowReroll(); yield return Seconds(.3f); yield return Shot("eg_05_reroll", true);
            Resume(); ShowInventory(); yield return Seconds(.5f); yield return Shot("eg_06_inventory_tiers", true);
            Resume(); ShowContracts(); yield return Seconds(.3f); yield return Shot("eg_07_contracts", true);
            ChooseDeadnetRisk(30, 1234, "seltavik_0"); yield return Seconds(.3f); yield return Shot("eg_08_deadnet_choice", true); Resume();
            foreach (string kind in new[] { "rescue", "defend", "escort", "generators" })
            {
                // Takes the first candidate in 0–3999 whose composed objective matches kind and
                // whose Make result is non-null; if none matches, seed stays 0.
                int seed = 0; for (int candidate = 0; candidate < 4000; candidate++) if (ObjectiveKind(DeadnetGen.Compose(candidate, 30).objective) == kind && DeadnetGen.Make(candidate, 30) != null) { seed = candidate; break; }
                hero.godMode = true; StartDeadnet(30, seed, "seltavik_0", false, "", 0); yield return Seconds(.6f);
                // Priority order: uplink, courier, first pod, first marked target, else the hero's
                // own position.
                DeadnetObjective obj = deadnet.objective; Vector2 target = obj.uplink != null ? obj.uplink.Position : obj.courier != null ? obj.courier.Position : (obj.pods.Count > 0 ? obj.pods[0].Position : (obj.marked.Count > 0 ? obj.marked[0].Position : hero.Position));
                // Stands the hero at the nearest walkable point offset by (-150, -60) from the
                // target, then snaps the camera there.
                hero.Position = world.NearestWalkable(target + new Vector2(-150, -60)); SnapCamera();
                // About 1.8 s of attacks (30 × 0.06 s); only defend and escort objectives get a
                // manual 0.1 s tick per iteration.
                for (int i = 0; i < 30; i++) { if (kind == "defend" || kind == "escort") TickDeadnetObjective(.1f); hero.BasicAttack(); yield return Seconds(.06f); }
                // Level is forced back to 30 after returning so the next run starts from the same
                // value.
                yield return Shot("eg_09_deadnet_" + kind, true); deadnet.finished = true; hero.godMode = false; LeaveDeadnet(); yield return Frames(2); menus.PendingContinue(); yield return Frames(3); hero.level = 30;
            }
            // Removing slam_active before StartSlam lets a new Slam begin instead of resuming one.
            EndgameAccount.Data().Remove("slam_active"); hero.godMode = true; StartSlam(); yield return Seconds(.4f);
            foreach (string kind in new[] { "commanders", "lanes" })
            {
                // Enemies are copied into a new list because foes is modified inside the loop;
                // commanders use round 6, lanes round 8.
                foreach (Foe foe in new List<Foe>(Enemies())) { foes.Remove(foe); Destroy(foe.gameObject); } enemyFrame = -1; slam.round = kind == "commanders" ? 6 : 8; PlanSlamRound(); slam.wave = 0; NextSlamWave(); yield return Seconds(1.2f);
                if (kind == "lanes") { slam.laneClock = 0; TickSlamChallenge(.05f); yield return Seconds(.5f); }
                for (int i = 0; i < 20; i++) { hero.BasicAttack(); yield return Seconds(.05f); } yield return Shot("eg_10_slam_" + kind, true);
            }
            // With no foes, no uplink and wave set to 3, SlamRoundComplete brings up the decision
            // screen captured next.
            foreach (Foe foe in new List<Foe>(Enemies())) { foes.Remove(foe); Destroy(foe.gameObject); } enemyFrame = -1; slam.uplink = null; slam.wave = 3; SlamRoundComplete(); yield return Seconds(.4f);
            yield return Shot("eg_11_slam_decision", true); FinishSlam(true); hero.godMode = false; LeaveSlam(); yield return Frames(2); menus.PendingContinue(); yield return Frames(3); hero.level = 30;
            // Falls back to the hero's position when the contract spawned no pods.
            hero.godMode = true; StartContract("tech", 2); yield return Seconds(.6f); Vector2 techTarget = deadnet.objective.pods.Count > 0 ? deadnet.objective.pods[0].Position : hero.Position; hero.Position = world.NearestWalkable(techTarget + new Vector2(-140, -50)); SnapCamera();
            for (int i = 0; i < 20; i++) { hero.BasicAttack(); yield return Seconds(.06f); }
            yield return Shot("eg_12_contract_tech", true); deadnet.finished = true; LeaveDeadnet(); yield return Frames(2); menus.PendingContinue(); yield return Frames(3); hero.godMode = false;
            // Restoration is raised to 15 before entering the haven so the camp loads in its
            // restored state.
            EndgameAccount.Data()["restoration"] = 15; EnterHaven(true, "capital"); yield return Seconds(.6f);
            hero.Position = world.NearestWalkable(Iso.World(new Vector2(52, 76))); SnapCamera(); yield return Seconds(.6f); yield return Shot("eg_13_restored_camp", true);
            Log(failures == 0 ? "ENDGAME_CAPTURE_PASS" : "ENDGAME_CAPTURE_FAIL failures=" + failures);
            // Exits with code 1 if any failure was counted, otherwise 0.
            log?.Close(); Application.Quit(failures != 0 ? 1 : 0);
        }
    }
}
