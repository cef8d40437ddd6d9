/*
 * Runs an automated playtest: command-line switches become bot settings, saved progress is reset,
 * and a run starts at the requested chapter and encounter. Each frame, PlaytestFrame steps a
 * scripted bot. Think writes inputs into Controls.Bot, and the world and encounter ticks consume
 * them before the one-shot presses are cleared. The loop logs chapter, encounter, death, stall,
 * stuck and timeout events. Optional recording captures frames as JPEG files or pipes them into an
 * external encoder process. FinishPlaytest turns the counters kept in bot into a PLAYTEST_PASS or
 * PLAYTEST_FAIL line and a process exit code.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeltaVik {
public partial class Game : MonoBehaviour
{
	// ------------- playtest -------------
	void StartPlaytest(string[] args) {
		// Runs before the Prefs resets further down, so those resets act on whatever store this
		// selects.
		Prefs.UseTestFile();
		// No RNG: the same bot must always reproduce the same plan, so a break
		// report is a real regression signal rather than seed luck.
		bot = new Playtest();
		// Defaults to all six chapters; out-of-range values are clamped, so "--chapters 9" gives 6
		// and "--chapters 0" gives 1.
		bot.chapters = Mathf.Clamp(IntArg(args, "--chapters", 6), 1, 6);
		Controls.Bot = new BotInput { displayPad = Array.Exists(args, a => a == "--pad-prompts") };
		// An uncapped frame rate with vsync off keeps the display refresh from throttling the bot.
		Application.targetFrameRate = -1;
		QualitySettings.vSyncCount = 0;
		string play = "seltavik";
		// The ids are checked in this fixed order, so when several hero flags are given the later
		// id wins; "--lyra --codebreaker" picks codebreaker.
		foreach (string id in new[] { "angela", "lyra", "paladin", "codebreaker" })
			if (Array.Exists(args, a => a == "--" + id)) play = id;
		recordSeconds = IntArg(args, "--record", 0);
		recording = recordSeconds > 0;
		// Chapters are zero-based here, so 0..5 covers the six chapters.
		startStage = Mathf.Clamp(IntArg(args, "--start-stage", 0), 0, 5);
		startEncounter = Mathf.Max(0, IntArg(args, "--encounter", 0));
		slamTest = Array.Exists(args, a => a == "--slam");
		// Either "--deadnet" or "--slam" enables the fixture with a default depth of 60 and a
		// minimum of 1; 0 means disabled.
		deadnetDepth = Array.Exists(args, a => a == "--deadnet") || slamTest
			? Mathf.Max(1, IntArg(args, "--depth", 60)) : 0;
		deadnetEntry = Array.Exists(args, a => a == "--entry");
		bot.finalePacing = Array.Exists(args, a => a == "--finale-pacing")
			&& deadnetDepth <= 0;
		// The deadnet fixture always plays in the last chapter, and a recording is lengthened to
		// at least 900 s, or 7200 s for the slam test.
		if (deadnetDepth > 0) {
			startStage = 5;
			bot.chapters = 6;
			if (recording)
				recordSeconds = Mathf.Max(recordSeconds, slamTest ? 7200 : 900);
		}
		int videoIndex = Array.IndexOf(args, "--ffmpeg");
		int videoPathIndex = Array.IndexOf(args, "--video");
		// Both switches need a following value; otherwise videoEncoder stays null and CaptureJpg
		// writes one JPEG per frame.
		if (videoIndex >= 0 && videoPathIndex >= 0 && videoIndex + 1 < args.Length
			&& videoPathIndex + 1 < args.Length) {
			videoEncoder = args[videoIndex + 1];
			videoPath = args[videoPathIndex + 1];
		}
		Prefs.seeds.Clear();
		Prefs.claimed.Clear();
		Prefs.districtMission = "";
		// Difficulty is reset to 1 only outside the deadnet fixture.
		if (deadnetDepth <= 0)
			Prefs.difficulty = 1;
		Prefs.loadouts.Remove(play);
		// A jump start raises the chapter limit so the run can reach its start stage: "--chapters
		// 2 --start-stage 4" gives 5 chapters.
		if (startStage > 0 || startEncounter > 0) {
			bot.chapters = Mathf.Max(bot.chapters, startStage + 1);
			StartRun(play, startStage, startEncounter, false);
		} else NewGame(play);
		Log($"PLAYTEST: {play} chapters={bot.chapters}" +
			(recording ? $" record={recordSeconds}s" : ""));
		if (bot.finalePacing)
			Log(string.Format("FINALE_PACING target={0:0}-{1:0}s ordinary_health={2:0.00} fixture_level={3} hero_budget={4:0.00} ordinary_effective={5:0.00}",
				Foe.FinalChapterMinSeconds, Foe.FinalChapterMaxSeconds,
				Foe.FinalChapterHealthScale, Foe.FinalChapterFixtureLevel,
				Foe.FinalChapterHeroHealthScale(play),
				Foe.FinalChapterHealthScale * Foe.FinalChapterHeroHealthScale(play)));
	}

	/// <summary>
	/// Applies once, through levelBoosted, and only for runs starting past chapter one. Level is 4
	/// + 5 × stage, so stage 3 gives 19. One item per loot kind is added at item level min(30,
	/// stage × 5 + 2), which is 17 for stage 3, and at tier 3 from hero level 16 upward.
	/// </summary>
	void BoostForStart() {
		if (levelBoosted || hero == null || startStage == 0) return;
		levelBoosted = true;
		hero.level = Mathf.Clamp(4 + startStage * 5, 1, 30);
		if (bot.finalePacing && startStage == 5)
			hero.level = Foe.FinalChapterFixtureLevel;
		foreach (string kind in ItemCatalog.LootKinds(hero.kind))
			hero.AddItem(ItemCatalog.Make(kind, hero.level >= 16 ? 3 : 2, false, hero.kind,
				Mathf.Min(30, startStage * 5 + 2), hero.level));
		EquipUpgrades();
		hero.RecalculateEquipment();
		// Healing comes after RecalculateEquipment so hp matches the new maxHp.
		hero.hp = hero.maxHp;
	}

	// ------------- recording -------------
	void RecordFrame() {
		if (!recording || bot.done) return;
		// In the deadnet fixture a live fight means one of its fixtures exists; otherwise it means
		// an active encounter with enemies.
		bool fightLive = deadnetDepth > 0 ? (deadnet != null || slam != null)
			: (encounterActive && Enemies().Count > 0);
		if (!recordStarted) {
			recordWarmup += Time.unscaledDeltaTime;
			// In chapter one, in play mode and with a hero, recording starts at once. Otherwise it
			// waits for a live fight or for 240 s of unscaled time.
			if (stage != 0 || mode != GameMode.Play || hero == null) {
				if (!fightLive && recordWarmup < 240) return;
			}
			recordStarted = true;
			// captureFramerate advances game time by 1/30 s per rendered frame, so the captured
			// frames line up with the 30 fps video.
			Time.captureFramerate = 30;
			Log($"RECORD: start at chapter {stage + 1} encounter {encounter}");
		}
		StartCoroutine(CaptureJpg(System.IO.Path.Combine(OutDir(), $"frame_{recordFrame:00000}.jpg")));
		recordFrame++;
		// Stops after recordSeconds × 30 frames (900 s gives 27000) and exits with code 0 without
		// computing a pass.
		if (recordFrame >= recordSeconds * 30) {
			Log($"RECORD: {recordFrame} frames");
			bot.done = true;
			CloseVideo();
			log?.Close();
			Application.Quit(0);
		}
	}
	/// <summary>
	/// The coroutine yields before RecordFrame increments recordFrame, so the first frame already
	/// sees recordFrame 1; this is why the check uses &lt;= 1.
	/// </summary>
	System.Collections.IEnumerator CaptureJpg(string path) {
		yield return new WaitForEndOfFrame();
		var tex = RenderScreenshot(true);
		byte[] data = tex.EncodeToJPG(90);
		if (recordFrame <= 1) {
			// Sample the first frame so a flat, failed capture is reported
			// instead of being kept as a normal recording.
			var pixels = tex.GetPixels32();
			int lo = 255, hi = 0;
			// Samples the red channel of every 997th pixel. A spread of 10 or less, such as an
			// all-black frame, marks the capture as failed.
			for (int i = 0; i < pixels.Length; i += 997) {
				lo = Mathf.Min(lo, pixels[i].r);
				hi = Mathf.Max(hi, pixels[i].r);
			}
			bot.captureFailed |= hi - lo <= 10;
			System.IO.File.WriteAllBytes(System.IO.Path.Combine(OutDir(),
				"video_preview.jpg"), data);
			Log("VIDEO_FRAME_CHECK " + (bot.captureFailed ? "FAIL" : "PASS")
				+ " explicit world/post/UI cameras");
		}
		Destroy(tex);
		if (videoEncoder == null) { System.IO.File.WriteAllBytes(path, data); yield break; }
		// A frame still pending when the run ends (and CloseVideo has finished the file) is left out:
		// a second encoder would overwrite the video.
		if (videoProcess == null && bot.done) yield break;
		// The encoder starts lazily on the first piped frame. It reads MJPEG from stdin and writes
		// H.264 scaled to 1280 wide, with quotes in the output path escaped.
		if (videoProcess == null) {
			var info = new System.Diagnostics.ProcessStartInfo(videoEncoder,
				"-y -loglevel error -f image2pipe -framerate 30 -c:v mjpeg -i - " +
				"-vf scale=1280:-2 -c:v libx264 -preset veryfast -crf 25 -pix_fmt yuv420p " +
				"-movflags +faststart \"" + (videoPath ?? "").Replace("\"", "\\\"") + "\"") { UseShellExecute = false,
					RedirectStandardInput = true, CreateNoWindow = true };
			videoProcess = System.Diagnostics.Process.Start(info);
		}
		// After a write error, videoEncoder is cleared so later frames fall back to individual
		// JPEG files.
		try { videoProcess.StandardInput.BaseStream.Write(data, 0, data.Length); }
		catch (Exception e) { Log("VIDEO write failed: " + e.Message); videoEncoder = null; }
	}
	/// <summary>
	/// Closing stdin ends the encoder's input; the wait is capped at 120 s. Clearing videoProcess
	/// turns a second call into a no-op.
	/// </summary>
	void CloseVideo() {
		if (videoProcess == null) return;
		try {
			videoProcess.StandardInput.BaseStream.Flush();
			videoProcess.StandardInput.Close();
			videoProcess.WaitForExit(120000);
			Log("VIDEO written: " + videoPath);
		} catch (Exception e) { Log("VIDEO close failed: " + e.Message); }
		videoProcess = null;
	}

	// Several bot decision cycles run per rendered frame at a fixed step.
	void PlaytestFrame() {
		if (bot.done) return;
		if (deadnetDepth > 0 && mode == GameMode.Play && hero != null && !deadnetStarted)
			StartDeadnetFixture();
		else BoostForStart();
		// Once recording has started, each captured frame gets exactly one bot step, so the video
		// shows real-time pacing.
		int steps = recordStarted ? 1 : BotStepsPerFrame;
		for (int i = 0; i < steps; i++) {
			// Continuing a stage card uses up one step of this frame.
			if (mode == GameMode.StageCard) { menus.PendingContinue(); continue; }
			if (mode == GameMode.Complete) { FinishPlaytest(true); return; }
			if (mode == GameMode.Dead) {
				bot.deaths++;
				Log($"  DEATH chapter {stage + 1} encounter {encounter} level {hero.level}");
				if (bot.finalePacing && bot.deaths >= 5) {
					// Finale pacing is a bounded regression baseline. Preserve the
					// death evidence, then stop rather than allowing a stuck fixture
					// to occupy unbounded test time after the decision is already fail.
					Log("PLAYTEST_DEATH_LIMIT: finale pacing fixture stopped after five deaths without completion");
					FinishPlaytest(false);
					return;
				}
				// A death restarts the encounter and its timer but does not by itself fail the run
				// outside finale pacing.
				RestartEncounter(); bot.encounterTime = 0; continue;
			}
			if (slamTest && deadnetStarted && SlamTestFrame()) return;
			if (mode != GameMode.Play || hero == null) {
				// A modal (upgrade cube, pause, inventory, conversation) left open
				// would freeze the whole run, so count how long the game stays off
				// play and report it instead of reporting a clean pass.
				if (++bot.offPlayFrames == 600) {
					Log($"  STALL mode {mode} chapter {stage + 1} encounter {encounter} hero {hero != null}");
					if (hero != null && (mode == GameMode.Pause || mode == GameMode.Inventory || mode == GameMode.Skills))
						Resume();
				}
				return;
			}
			bot.offPlayFrames = 0;
			if (deadnetStarted && !slamTest && DeadnetTestFrame()) return;
			// Logs the previous chapter's time, keeps the chapter-one time for the opening pacing
			// check, and ends the run once stage reaches the chapter limit; with chapters = 2 that
			// happens when stage becomes 2.
			if (bot.lastStage != stage && !deadnetStarted) {
				if (bot.lastStage >= 0)
					Log($"CHAPTER {bot.lastStage + 1} complete in {bot.chapterTime:0}s");
				if (bot.lastStage == 0) bot.openingClear = bot.chapterTime;
				if (stage >= bot.chapters) { FinishPlaytest(); return; }
				bot.lastStage = stage; bot.chapterTime = 0; bot.lastEncounter = -1;
			}
			if (bot.lastEncounter != encounter) {
				if (bot.lastEncounter >= 0)
					Log($"  cleared {stage + 1}.{bot.lastEncounter} in {bot.encounterTime:0}s" +
						$"  level {hero.level}  life {hero.hp:0}/{hero.maxHp:0}  potions {hero.potions}");
				// Gear is re-evaluated at the start of each encounter.
				bot.lastEncounter = encounter; bot.encounterTime = 0; EquipUpgrades();
			}
			// Order matters: Think sets the inputs, the world and encounters advance with them,
			// then the presses are cleared so each press lasts one step.
			Think();
			TickWorld(BotStep, true);
			Encounters(BotStep);
			TrackFinalePlaytest(BotStep);
			Controls.Bot.pressed.Clear();
			bot.simTime += BotStep; bot.encounterTime += BotStep;
			bot.chapterTime += BotStep;
			// The finale boss gets its own watchdog; everything else times out after 300 s in one
			// encounter.
			float timeout = stage == 5 && role == "boss" && boss != null && boss.IsFinale
				? Foe.FinaleWatchdogSeconds : 300f;
			// A timeout counts against the pass. After diagnostics it kills all enemies, teleports
			// the hero onto unopened mission and node pickups to collect them, and moves the hero
			// to the objective if the encounter is inactive.
			if (encounter == bot.lastEncounter && encounter < beats.Count &&
				bot.encounterTime > timeout && deadnet == null && slam == null && !InHaven) {
				bot.timeouts++;
				Log($"  TIMEOUT chapter {stage+1} encounter {encounter} role {role} " +
					$"active {encounterActive} enemies {Enemies().Count} at {Iso.Cell(hero.Position)}");
				var terminal = pickups.Find(pp => pp != null && pp.kind == "mission");
				Log($"    objective {Iso.Cell(ObjectivePosition())} pending {missionPending} done {missionDone} waves {wavesLeft} terminal {(terminal == null ? "none" : Iso.Cell(terminal.Position) + " d=" + Vector2.Distance(terminal.Position, hero.Position).ToString("0"))} near {(NearInteractable() != null ? NearInteractable().kind : "none")} sight {terminal != null && world.ClearSight(hero.Position, terminal.Position)}");
				foreach (var fd in foes) if (fd != null && !fd.dead) Log($"    foe {fd.kind} at {Iso.Cell(fd.Position)}");
				KillAll();
				foreach (var pp in pickups.FindAll(p => p != null && (p.kind == "mission" || p.kind == "node") && !p.opened)) {
					hero.Position = pp.Position; pp.Collect();
				}
				if (!encounterActive && encounter < beats.Count)
					hero.Position = world.NearestWalkable(ObjectivePosition());
				bot.encounterTime = 0;
			}
		}
	}

	// Track each finale form's fight time separately from its transition time
	// so transitions are not mistaken for combat duration.
	void TrackFinalePlaytest(float dt) {
		// Only counts the finale boss in chapter six, outside the haven and the deadnet fixture.
		// The tier index is clamped to 0..2.
		if (stage != 5 || deadnetStarted || InHaven || boss == null || !boss.IsFinale) return;
		int tier = Mathf.Clamp(boss.finaleTier, 0, 2);
		// The first sight of a form closes the previous form's record and stores the new form's
		// health.
		if (!bot.finaleTiersSeen[tier]) {
			if (bot.lastFinaleTier >= 0)
				Log($"FINALE_TIER_COMPLETE tier={bot.lastFinaleTier + 1} fight={bot.finaleTierSeconds[bot.lastFinaleTier]:0.00}s transition={bot.finaleTransitionSeconds[bot.lastFinaleTier]:0.00}s");
			bot.finaleTiersSeen[tier] = true;
			bot.finaleTierHealth[tier] = boss.maxHp;
			bot.lastFinaleTier = tier;
			Log($"FINALE_TIER_ENTER tier={tier + 1} name={boss.FinaleName} health={boss.maxHp:0} chapter_elapsed={bot.chapterTime:0.00}s level={hero.level}");
		}
		if (boss.dead) {
			if (!bot.finaleFinished) {
				bot.finaleFinished = true;
				Log($"FINALE_TIER_COMPLETE tier={tier + 1} fight={bot.finaleTierSeconds[tier]:0.00}s boss_total={bot.finaleSeconds:0.00}s chapter_elapsed={bot.chapterTime:0.00}s");
			}
			return;
		}
		// Boss total and per-form time intentionally overlap.
		bot.finaleSeconds += dt;
		// While finaleNext is set, time goes to transition slot finaleNext − 1 instead of the
		// fight time; finaleNext 2 adds to slot 1.
		if (boss.finaleNext > 0) bot.finaleTransitionSeconds[boss.finaleNext - 1] += dt;
		else bot.finaleTierSeconds[tier] += dt;
	}

	void FinishPlaytest(bool completed = true) {
		bot.done = true;
		CloseVideo();
		// Deaths do not fail a normal run. Capture failure, timeouts, stuck events, or a chapter
		// one over 300 s do; a negative openingClear means chapter one was never timed.
		bool pass = !bot.captureFailed && bot.timeouts == 0 && bot.stuckEvents == 0
			&& (bot.openingClear < 0 || bot.openingClear <= 300);
		if (bot.openingClear > 300) Log("OPENING_PACING_FAIL: chapter one exceeds five minutes");
		if (bot.lastStage == 5 && !deadnetStarted) {
			Log(string.Format(completed ? "CHAPTER 6 complete in {0:0.00}s" : "CHAPTER 6 incomplete after {0:0.00}s", bot.chapterTime));
			Log(string.Format("FINALE summary: boss {0:0.00}s chaos {1:0.00}s/{2:0}hp dragon {3:0.00}s/{4:0}hp fusion {5:0.00}s/{6:0}hp transitions {7:0.00}/{8:0.00}s",
				bot.finaleSeconds, bot.finaleTierSeconds[0], bot.finaleTierHealth[0],
				bot.finaleTierSeconds[1], bot.finaleTierHealth[1],
				bot.finaleTierSeconds[2], bot.finaleTierHealth[2],
				bot.finaleTransitionSeconds[0], bot.finaleTransitionSeconds[1]));
		}
		if (bot.finalePacing) {
			// Finale pacing also needs a completed run whose last chapter time falls inside the
			// Foe target range.
			bool target = completed && bot.lastStage == 5 &&
				bot.chapterTime >= Foe.FinalChapterMinSeconds &&
				bot.chapterTime <= Foe.FinalChapterMaxSeconds;
			// A clean Chaos/Dragon/Fusion record is required rather than inferred
			// from whether the chapter happened to be slow.
			bool allForms = bot.finaleFinished && bot.finaleTiersSeen[0]
				&& bot.finaleTiersSeen[1] && bot.finaleTiersSeen[2];
			// Here any death, stuck event or timeout fails the finale check.
			bool finale = target && allForms && bot.deaths == 0 && bot.timeouts == 0 && bot.stuckEvents == 0;
			Log(string.Format("{0}: chapter={1:0.00}s target={2:0}-{3:0}s all_forms={4} deaths={5} stuck={6} timeouts={7}",
				finale ? "FINALE_PACING_PASS" : "FINALE_PACING_FAIL",
				bot.chapterTime, Foe.FinalChapterMinSeconds, Foe.FinalChapterMaxSeconds,
				allForms, bot.deaths, bot.stuckEvents, bot.timeouts));
			pass &= finale;
		}
		Log($"PLAYTEST summary: sim {bot.simTime:0}s  deaths {bot.deaths}  stuck {bot.stuckEvents}  " +
			$"timeouts {bot.timeouts}  final level {(hero != null ? hero.level : 0)}");
		Log(pass ? "PLAYTEST_PASS" : "PLAYTEST_FAIL");
		log?.Close();
		// The exit code carries the result: 0 for pass, 1 for fail.
		Application.Quit(pass ? 0 : 1);
	}

	// The bot sees exactly what a player sees: visible foes, nearby pickups, portals.
	void Think() {
		var io = Controls.Bot;
		var h = hero;
		io.move = Vector2.zero; io.attack = false; autoAim = null;
		// Drinks below 42% life, e.g. under 210 of 500, when a potion remains.
		if (h.hp < h.maxHp * 0.42f && h.potions > 0) io.pressed.Add(Act.Potion);
		SpendSkillPoints(h);

		Foe target = null;
		float best = float.MaxValue;
		// Picks the closest visible enemy within 700. A signal relay gets a 250 bonus, so a relay
		// at 600 (score 350) beats a foe at 400.
		foreach (var f in Enemies()) {
			float d = Vector2.Distance(h.Position, f.Position);
			if (d > 700f) continue;
			if (!world.ClearSight(h.Position, f.Position)) continue;
			float score = d - (f.kind == "signal_relay" ? 250 : 0);
			if (score < best) { best = score; target = f; }
		}

		// Steering that keeps clear of known arena violence. No global oracle.
		Vector2 push = Vector2.zero;
		foreach (var z in zones) {
			if (z == null || !z.hostile) continue;
			Vector2 away = h.Position - (Vector2)z.transform.position;
			// Inside a hostile zone's radius plus 24 the push grows with depth: radius 100 with
			// the hero at 80 pushes with strength 44.
			if (away.magnitude < z.radius + 24) push += away.normalized * (z.radius + 24 - away.magnitude);
		}

		if (target != null) {
			autoAim = target.Position;
			io.attack = true;
			float dist = Vector2.Distance(h.Position, target.Position);
			Vector2 toTarget = (target.Position - h.Position).normalized;
			// Skill preference for this hero: pick the first unlocked, ready slot
			// we can afford.
			bool melee = h.stats.melee;
			// Slot 4 maps to Ultimate and the others to Act 2 + slot. Melee uses slot 0 only
			// within 170. Slot 2 is left out because the dodge below uses it.
			int[] order = melee ? (dist < 170 ? new[] { 4, 1, 0, 3 } : new[] { 4, 1, 3 })
				                : new[] { 0, 1, 3, 4 };
			foreach (int s in order) {
				// Native mech/protocol use plays the item's own resource-free
				// window rather than letting the hero choose a skill it never uses.
				float cost = s == 4 && (h.InMech || h.InProtocol) ? 0f : h.stats.costs[s];
				if (!Hero.SkillUnlocked(h.level, s) || h.cooldowns[s] > 0 || h.resource < cost) continue;
				io.pressed.Add(s == 4 ? Act.Ultimate : (Act)(2 + s)); break;
			}
			// The core ability fires above 75 resource when no skill is buffered.
			if (h.CoreUnlocked && h.resource > 75f && h.BufferedSkill < 0)
				io.pressed.Add(Act.Core);
			if (melee) {
				// Close to strike range (75 plus the visual hit radius), then hold
				// there. Sitting on top of the boss deadlocked bump resolution.
				if (dist > 75f + target.HitRadius) io.move = PathDirection(target.Position);
			} else {
				// Ranged heroes back away diagonally under 170, trying the pure sides if that spot
				// is blocked, and close in beyond 430; between the two they stand still.
				if (dist < 170f) {
					Vector2 side = V.Orthogonal(toTarget);
					Vector2 strafe = (-toTarget + side * 0.6f).normalized;
					if (!world.Walkable(h.Position + strafe * 60f)) strafe = side;
					if (!world.Walkable(h.Position + strafe * 60f)) strafe = -side;
					io.move = strafe;
				} else if (dist > 430f) io.move = PathDirection(target.Position);
			}
			// An unlocked kit mini-boss is always approached, overriding kiting.
			if (target.IsKitMiniBoss && !target.ArenaLocked) io.move = PathDirection(target.Position);
			// Disengage with movement dodge when crowded
			if (dist < (melee ? 25f : 120f) && Hero.SkillUnlocked(h.level, 2) &&
				h.cooldowns[2] <= 0 && h.resource >= h.stats.costs[2]) {
				io.move = (-toTarget + V.Orthogonal(toTarget)).normalized;
				io.pressed.Add(Act.Skill3);
			}
		} else {
			// With no target it interacts with what is near, except portals during the deadnet
			// fixture. The goal is chosen in order: mission terminal, nearest enemy of an active
			// encounter, exit portal after the last beat, then the objective; it stops within 30.
			var near = NearInteractable();
			if (near != null && (deadnet == null || near.kind != "portal")) io.pressed.Add(Act.Interact);
			// Once a terminal mission is open, hunting the opening group again
			// makes no progress. Stand on that node until its channel claims it,
			// then resume the encounter objective.
			var terminal = pickups.Find(p => p != null && p.kind == "mission");
			var exit = PortalPickup();
			Foe threat = null;
			if (encounterActive)
				foreach (var f in Enemies())
					if (threat == null || (f.Position - h.Position).sqrMagnitude < (threat.Position - h.Position).sqrMagnitude)
						threat = f;
			Vector2 goal;
			if (terminal != null) goal = terminal.Position;
			else if (threat != null)
				goal = threat.Position;
			else if (encounter >= beats.Count && exit != null) goal = exit.Position;
			else goal = ObjectivePosition();
			io.move = PathDirection(goal);
			if (Vector2.Distance(h.Position, goal) < 30) io.move = Vector2.zero;
		}
		// Chapter-one traverse beats, except comic sector 2, override movement and walk to the
		// objective until it is within 90 and in sight.
		if (stage == 0 && Beat != null && J.S(Beat, "role", "") == "traverse" &&
			(!J.Has(Beat, "comic_sector") || J.I(Beat, "comic_sector", 0) != 2))
			io.move = Vector2.Distance(h.Position, ObjectivePosition()) > 90 ||
				!world.ClearSight(h.Position, ObjectivePosition())
				? PathDirection(ObjectivePosition()) : Vector2.zero;
		// Below 60% life with at most one potion, a visible health pickup within 600 overrides
		// movement.
		if (h.hp < h.maxHp * 0.6f && h.potions <= 1) {
			Pickup nearest = null; float nearestDistance = 600;
			foreach (var p in pickups) {
				if (p == null || p.opened || p.kind != "health") continue;
				float d = Vector2.Distance(h.Position, p.Position);
				if (d < nearestDistance && world.ClearSight(h.Position, p.Position)) { nearest = p; nearestDistance = d; }
			}
			if (nearest != null) io.move = PathDirection(nearest.Position);
		}
		// The hazard push dominates, keeping only 0.3 of the planned move.
		if (push.sqrMagnitude > 1f) io.move = (io.move * 0.3f + push.normalized).normalized;

		// Anti-stuck: any think-cycle where the hero has barely gone anywhere makes
		// the wiggle run longer.
		if (bot.stuckClock > 3 && io.move.sqrMagnitude > 0.01f) {
			Vector2 wig = V.Orthogonal(io.move) * ((int)(bot.simTime / 1.5f) % 2 == 0 ? 1f : -1f);
			if (!world.Walkable(h.Position + wig * 40)) wig = -wig;
			io.move = (wig + io.move * 0.3f).normalized;
			bot.path.Clear();
		}
		bot.stuckClock += BotStep;
		// Standing still or moving more than 40 from the anchor resets the clock. Six seconds near
		// one spot while trying to move counts as a stuck event.
		if (io.move.sqrMagnitude < 0.01f || Vector2.Distance(h.Position, bot.stuckAnchor) > 40) {
			bot.stuckAnchor = h.Position; bot.stuckClock = 0;
		} else if (bot.stuckClock > 6) {
			bot.stuckEvents++;
			Log($"  STUCK chapter {stage+1} encounter {encounter} at cell {Iso.Cell(h.Position)} " +
				$"pos {h.Position} move {io.move} target {(target!=null?target.kind+"@"+Iso.Cell(target.Position):"none")} " +
				$"path {bot.path.Count} next {(bot.path.Count>0?Iso.Cell(bot.path[0]).ToString():"-")}");
			bot.stuckClock = 0; bot.path.Clear();
		}
	}

	/// <summary>
	/// Each pass buys the first available role 0–6 in the hero's weapon branch, then a core
	/// upgrade, then roles 4, 0, 1, 2 in the other branches. It stops when nothing is bought or
	/// after 40 passes.
	/// </summary>
	static void SpendSkillPoints(Hero h) {
		var tree = h.tree;
		if (tree == null || tree.Points() == 0) return;
		int weapon = h.kind == "lyra" ? 1 : h.kind == "paladin" ? 2 : h.kind == "codebreaker" ? 1 : 0;
		for (int n = 0; n < 40 && tree.Points() > 0; n++) {
			bool bought = false;
			foreach (int role in new[] { 0, 1, 2, 3, 4, 5, 6 })
				if (tree.Buy(weapon, role)) { bought = true; break; }
			if (!bought && tree.UpgradeCore(0)) bought = true;
			if (!bought)
				for (int branch = 0; branch < 3 && !bought; branch++)
					foreach (int role in new[] { 4, 0, 1, 2 })
						if (branch != weapon && tree.Buy(branch, role)) { bought = true; break; }
			if (!bought) break;
		}
		h.RecalculateEquipment();
	}

	// Walking direction to a point, with cached paths so the per-frame think
	// loop stays fast.
	Vector2 PathDirection(Vector2 goal) {
		var h = hero;
		bot.pathClock -= BotStep;
		if (bot.pathClock <= 0 || (bot.pathGoal - goal).sqrMagnitude > 2500 || bot.path.Count == 0) {
			bot.pathClock = 0.3f; bot.pathGoal = goal;
			bot.path = world.FindPath(h.Position, goal, true);
		}
		// Waypoints within 26 are dropped, but the last waypoint is kept.
		while (bot.path.Count > 1 && Vector2.Distance(h.Position, bot.path[0]) < 26)
			bot.path.RemoveAt(0);
		// Head straight for the goal once only the last waypoint remains and the
		// goal is in sight.
		Vector2 wp = bot.path.Count > 0 ? bot.path[0] : goal;
		if (bot.path.Count == 1 && world.ClearSight(h.Position, goal)) wp = goal;
		return (wp - h.Position).normalized;
	}

	void EquipUpgrades() {
		// Weights favour power: an item with power 2 scores 800 from power alone.
		float Score(Item i) => i == null ? -1 :
			i.power * 400 + i.health + i.armor * 8 + i.haste * 300 + i.rarity * 3;
		var h = hero;
		// Iterates over a copy because equipping changes the backpack. A ring goes to ring_left
		// while that slot is empty, otherwise to ring_right.
		foreach (var it in new List<Item>(h.backpack)) {
			if (!ItemCatalog.Compatible(it, h.kind)) continue;
			string slot = it.slot == "ring" ? (h.equipped.ContainsKey("ring_left") ? "ring_right" : "ring_left") : it.slot;
			h.equipped.TryGetValue(slot, out var cur);
			if (Score(it) > Score(cur)) h.Equip(it.uid, slot);
		}
		// Keep the backpack small: transfer or discard the oldest items.
		for (int n = 0; h.backpack.Count > 5 && n < 20; n++) {
			if (!h.QuickTransfer(h.backpack[0].uid)) h.Discard(h.backpack[0].uid);
		}
	}

	// ------------- log + assertions -------------
	string OutDir() {
		// The directory is cached after the first call. It comes from "--out" or defaults to a
		// captures folder under persistentDataPath, and is created if missing.
		if (outDir != null) return outDir;
		var args = Environment.GetCommandLineArgs();
		int i = Array.IndexOf(args, "--out");
		outDir = i >= 0 && i + 1 < args.Length ? args[i + 1]
			: System.IO.Path.Combine(Application.persistentDataPath, "captures");
		System.IO.Directory.CreateDirectory(outDir);
		return outDir;
	}
	void Log(string line) {
		// Opened lazily and overwritten on each run; AutoFlush keeps lines on disk when
		// Application.Quit follows.
		if (log == null) log = new System.IO.StreamWriter(System.IO.Path.Combine(OutDir(), "test_log.txt"), false) { AutoFlush = true };
		log.WriteLine(line);
		Debug.Log(line);
	}
	/// <summary>
	/// Counts failed assertions and logs each one with a FAIL prefix.
	/// </summary>
	void Check(bool condition, string what) {
		if (condition) return;
		failures++;
		Log($"FAIL: {what}");
	}
	System.Collections.IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }
	/// <summary>
	/// Uses real time, so captureFramerate and time scale do not stretch the wait.
	/// </summary>
	System.Collections.IEnumerator Seconds(float s) {
		float end = Time.realtimeSinceStartup + s;
		while (Time.realtimeSinceStartup < end) yield return null;
	}
	void KillAll() {
		// Iterates over a copy because killing enemies can change the list. Invincibility and
		// blocking are cleared and the arena is locked before the overwhelming hit.
		foreach (var f in new List<Foe>(Enemies())) {
			f.invincible = 0; f.blockTime = 0; f.LockArena(); f.TakeDamage(1e6f, f.Position, false, "physical");
		}
	}
}
}
