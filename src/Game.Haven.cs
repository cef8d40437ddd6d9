/*
 * Runs the safe hub sites the hero can visit between campaign stages. Entering a hub stores the
 * hero's campaign position in Prefs.gateway and rebuilds the level from a JSON layout. Leaving
 * reads that record back to rebuild the campaign stage. Inside a hub, service pickups go through
 * UseService to menus built as lists of labelled actions, and most callbacks reopen their own menu
 * or call Resume. Vendor stock is keyed by hero class and the stage saved in the return record.
 * The lookout hub also runs timed practice sessions that save the hero's loadout, spawn targets,
 * count damage and kills, and end on time or when the hero leaves the practice area.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Picks the layout for the current HavenSite and caches each JSON load in its own field,
        /// so each layout file is read at most once. Any site other than "lookout" or "capital"
        /// falls through to the Arlington layout.
        /// </summary>
        Dictionary<string, object> HavenLayout
        {
            get
            {
                return HavenSite == "lookout" ? (lookoutLayout ?? (lookoutLayout = Json.Load("campaign/lookout_hub"))) :
                    HavenSite == "capital" ? (capitalLayout ?? (capitalLayout = Json.Load("campaign/capital_hub"))) :
                    (havenLayout ?? (havenLayout = Json.Load("campaign/arlington_haven")));
            }
        }
        /// <summary>
        /// Does nothing if the hero is already in a hub or there is no hero. When restoring, the
        /// return record and site are read back from Prefs.gateway instead of being built from the
        /// current campaign state.
        /// </summary>
        public void EnterHaven(bool restoring = false, string site = null)
        {
            if (InHaven || hero == null) return;
            // An explicit site always wins. Otherwise a restore reuses the saved hub_site, and a
            // fresh entry uses "arlington".
            string target = site ?? (restoring ? J.S(Prefs.gateway, "hub_site", "arlington") : "arlington");
            // Any target other than "arlington", including "lookout", needs CapitalAvailable.
            if (target != "arlington" && !CapitalAvailable) { Toast("The Capital relay opens after The Purge Route"); return; }
            // The travel-safety check only applies to fresh entries, so a restore can rebuild the
            // hub even while the campaign state would block travel.
            if (!restoring && !CanTravelToHaven) { Toast("Reach safety before travelling to Arlington Haven"); return; }
            // Persist campaign return data before changing stage.
            var ret = restoring ? J.Obj(Prefs.gateway, "hub_return") : new Dictionary<string, object> { { "stage", stage }, { "encounter", encounter }, { "boss_defeated", bossDefeated }, { "position", new List<object> { hero.Position.x, hero.Position.y } } };
            // The snapshot and hp are taken before BuildHavenStage because that method adds a new
            // Hero component. They are applied to the new hero afterwards.
            var snap = hero.Snapshot();
            float hp = hero.hp;
            InHaven = true;
            // Unknown target names fall back to "arlington".
            HavenSite = target == "lookout" ? "lookout" : target == "capital" ? "capital" : "arlington";
            Prefs.gateway["hub_site"] = HavenSite;
            // Visiting the lookout or the capital marks capital_found.
            if (HavenSite != "arlington") Prefs.gateway["capital_found"] = true;
            Prefs.gateway["hub_active"] = true;
            Prefs.gateway["hub_return"] = ret;
            BuildHavenStage();
            hero.Restore(snap);
            // Hp is capped at the restored maxHp. For example, a saved hp of 120 with a maxHp of
            // 100 becomes 100.
            hero.hp = Mathf.Min(hp, hero.maxHp);
            EnterPlay();
            SaveLoadout(true);
            Toast(HavenTitle.ToUpperInvariant() + " • Sanctuary established");
        }
        /// <summary>
        /// Travel needs every one of these: not already in a hub, the Deadnet or the Slam, no
        /// active encounter, and no enemies left in Enemies().
        /// </summary>
        public bool CanTravelToHaven
        {
            get
            {
                return !InHaven && !InDeadnet && !InSlam && !encounterActive && Enemies().Count == 0;
            }
        }
        /// <summary>
        /// Tears down the current level and builds a hub level from HavenLayout. It runs in this
        /// order: new roots, world, hero, visual look, companion, service pickups, objective,
        /// camera.
        /// </summary>
        void BuildHavenStage()
        {
            ClearLevel();
            levelRoot = new GameObject("Level").transform;
            actorsRoot = new GameObject("Actors").transform; actorsRoot.SetParent(levelRoot, false);
            combatRoot = new GameObject("Combat").transform; combatRoot.SetParent(levelRoot, false);
            // Zero reward density and an empty beat list give the hub no encounter beats.
            // LeaveHaven rebuilds both through BuildStage.
            chapter = new Dictionary<string, object> { { "reward_density", 0f } };
            beats = new List<object>();
            var worldObj = new GameObject("World"); worldObj.transform.SetParent(levelRoot, false);
            world = worldObj.AddComponent<World>(); world.BuildHaven(HavenLayout);
            var heroObj = new GameObject("Hero"); heroObj.transform.SetParent(actorsRoot, false);
            hero = heroObj.AddComponent<Hero>();
            // The layout's "spawn" cell is used when present, with a fixed fallback cell
            // otherwise. The cell is converted with Iso.World and snapped to the nearest walkable
            // point.
            Vector2 spawn = J.Has(HavenLayout, "spawn") ? J.V2(J.Get(HavenLayout, "spawn")) : new Vector2(35, 57);
            hero.Position = world.NearestWalkable(Iso.World(spawn));
            hero.Setup(this, chosen);
            // Starts from the stage-0 look. The capital replaces ambient, fog and zone colour, and
            // the lookout replaces ambient only.
            StageLook look = StageLook.For(0);
            if (HavenSite == "capital") { look.ambient = new Color(.75f, .8f, .9f); look.fog = new Color(.045f, .075f, .11f, .1f); look.zoneColor = new Color(.8f, .92f, 1); }
            else if (HavenSite == "lookout") look.ambient = new Color(.5f, .57f, .65f);
            presentation.look = look;
            Atmosphere.Create(levelRoot, hero.transform, look);
            // Only the Arlington hub is dressed, using these fixed arguments.
            if (HavenSite == "arlington") world.Dress(0, 7341, look);
            world.AddLights(look);
            // A companion is created only when the chosen hero is "angela". Otherwise the field is
            // cleared.
            companion = chosen == "angela" ? Companion.Create(this, hero, actorsRoot) : null;
            // Clears encounter state so the hub has no active fight. The campaign values were
            // saved in hub_return and are read back by LeaveHaven.
            encounter = 0; encounterActive = false; bossDefeated = false; wavesLeft = 0; role = "";
            var services = new List<object>(J.Arr(HavenLayout, "services"));
            // Endgame services are appended after the normal ones once either campaign-complete
            // flag is set.
            if (Prefs.fullCampaignCompleted || Prefs.campaignComplete) services.AddRange(J.Arr(HavenLayout, "endgame_services"));
            foreach (object raw in services)
            {
                var service = J.Obj(raw);
                // Keys get the "hub_" prefix, and some keys get a default person. For example,
                // service key "healer" becomes "hub_healer" with person "medic". Unlisted keys get
                // no person.
                string key = "hub_" + J.S(service, "key", ""), person = key == "hub_healer" ? "medic" : key == "hub_weapons" ? "eli" : key == "hub_supplies" ? "mara" : key == "hub_storage" ? "quartermaster" : "";
                // A default prop is chosen only when there is no default person. Briefing gives
                // "map_table", travel, deadnet and slam give "comms", and every other key gives
                // "freight".
                string prop = person.Length > 0 ? "" : key == "hub_briefing" ? "map_table" : key == "hub_travel" || key == "hub_deadnet" || key == "hub_slam" ? "comms" : "freight";
                // The service entry's own "person" and "prop" values override the defaults above.
                person = J.S(service, "person", person); prop = J.S(service, "prop", prop);
                // Outside Arlington a non-empty prop gets a "capital:" prefix, so "comms" becomes
                // "capital:comms". An empty prop stays empty.
                if (HavenSite != "arlington" && prop.Length > 0) prop = "capital:" + prop;
                Vector2 pos = world.NearestWalkable(Iso.World(J.V2(J.Get(service, "at"))));
                pickups.Add(Pickup.CreateService(this, actorsRoot, pos, key, J.S(service, "title", ""), person, prop));
            }
            if (HavenSite == "lookout") AddLookoutHeroes();
            objective = HavenObjective();
            hud.ClearComms();
            SnapCamera();
        }
        /// <summary>
        /// The lookout text is checked first, then campaign completion, then capital versus
        /// Arlington. So a completed campaign shows the gate text in both the capital and
        /// Arlington.
        /// </summary>
        string HavenObjective() { return HavenSite == "lookout" ? "Train, gear up or meet the team" : (Prefs.fullCampaignCompleted || Prefs.campaignComplete ? "Deadnet and Server Slam gates / " + HavenTitle : (HavenSite == "capital" ? "Meet the Breakline at the lookout; Sam keeps both hubs connected" : "Vendors, healing, storage and campaign transit")); }
        /// <summary>
        /// Leaves the hub and rebuilds the campaign stage recorded in hub_return. The hero's
        /// loadout and hp are carried over, and the saved encounter progress and position are
        /// restored.
        /// </summary>
        public void LeaveHaven()
        {
            if (!InHaven) return;
            // Makes the same FinishLookoutPractice(false) call as the stop-session option, so the
            // snapshot below is taken after any practice session ends.
            FinishLookoutPractice(false);
            var snap = hero.Snapshot();
            float hp = hero.hp;
            var ret = J.Obj(Prefs.gateway, "hub_return");
            InHaven = false;
            Prefs.gateway["hub_active"] = false;
            // Falls back to the current stage when the record has none, then clamps to 0–5.
            stage = Mathf.Clamp(J.I(ret, "stage", stage), 0, 5);
            // BuildStage must run before the encounter clamp below, because that clamp reads the
            // beats list this call fills.
            BuildStage();
            hero.Restore(snap);
            hero.hp = Mathf.Min(hp, hero.maxHp);
            // The clamp keeps a stale record from pointing past the rebuilt beats. For example, a
            // saved 7 with 4 beats becomes 4.
            encounter = Mathf.Clamp(J.I(ret, "encounter", 0), 0, beats.Count);
            bossDefeated = J.B(ret, "boss_defeated", false);
            // The saved position is applied only when it holds exactly two numbers. Otherwise the
            // hero keeps the spawn position from BuildStage.
            var pos = J.Arr(ret, "position"); if (pos.Count == 2) hero.Position = world.NearestWalkable(new Vector2(J.F(pos[0]), J.F(pos[1])));
            if (companion != null) companion.Teleport(hero.Position);
            // An encounter index at or past the beat count means every beat is done, so the
            // objective points to the portal.
            objective = encounter >= beats.Count ? "Enter the campaign portal" : Instruction(encounter);
            // Drops a portal at the last zone only if one is not already present, so leaving the
            // hub twice does not create two portals.
            if (encounter >= beats.Count && PortalPickup() == null) Drop(Iso.World(world.zones[world.zones.Count - 1].at), "portal");
            SnapCamera();
            EnterPlay();
            SaveLoadout(true);
        }
        /// <summary>
        /// Routes a hub pickup to its menu by key. It ignores calls made outside a hub, and keys
        /// that match no case do nothing.
        /// </summary>
        public void UseService(Pickup point)
        {
            if (!InHaven) return;
            // Replace removes every "hub_" in the key, not only the prefix.
            string key = point.key.Replace("hub_", "");
            // While a practice session runs, only the training, simulation, capital and travel
            // services respond.
            if (LookoutPractice && key != "training" && key != "simulation" && key != "capital" && key != "travel") { Toast("Use a training console to stop the current session"); return; }
            // Keys starting with "hero_" pass the rest of the key to LookoutTalk. For example,
            // "hero_x" passes "x".
            if (key.StartsWith("hero_")) { LookoutTalk(key.Substring(5), 0); return; }
            switch (key)
            {
                case "lookout": SwitchHaven("lookout"); return;
                case "capital": SwitchHaven("capital"); return;
                case "training": LookoutPracticeMenu(false); return;
                case "simulation": LookoutPracticeMenu(true); return;
                case "intel": LookoutIntel(); return;
                case "lounge": LookoutLounge(); return;
                case "relay": CapitalRelayMenu(); return;
                case "healer": ClinicMenu(); return;
                case "weapons": case "supplies": VendorMenu(key); return;
                case "style": StyleMenu(); return;
                case "storage": ShowInventory(); Toast(HavenTitle + " vault • your personal stored equipment"); return;
                case "travel": TravelMenu(); return;
                case "briefing": BriefingMenu(); return;
                case "deadnet": menus.ShowEndgame(); return;
                case "slam": ShowSlamMenu(); return;
            }
        }
        /// <summary>
        /// A free clinic. The first option heals through HavenHeal and then resumes, and the second
        /// only resumes.
        /// </summary>
        void ClinicMenu()
        {
            menus.ShowPanel("FIELD CLINIC / DR. VALE", "Restore your life, clear harmful effects and refill your potion belt at no cost.",
                new List<System.ValueTuple<string, System.Action>> { System.ValueTuple.Create("REST AND REFILL / FREE", (System.Action)(() => { HavenHeal(); Resume(); })), System.ValueTuple.Create("LEAVE", (System.Action)Resume) }, "medic");
        }
        /// <summary>
        /// Fills hp and potions and clears burning and stagger, then saves.
        /// </summary>
        void HavenHeal()
        {
            hero.hp = hero.maxHp; hero.potions = hero.maxPotions; hero.burning = 0; hero.stagger = 0;
            // Codebreakers keep their resource untouched; every other class is set to 100.
            if (hero.kind != "codebreaker") hero.resource = 100f;
            SaveLoadout(true); sound.Play("loot"); Toast("RESTORED • Health and potion belt full");
        }
        /// <summary>
        /// Returns the weapons stock for the hero's class and the stage stored in hub_return. It
        /// fills empty stock with five generated items and raises items below the rarity floor. The
        /// result is saved each time, so the same stock comes back until that key changes.
        /// </summary>
        List<Item> VendorStock()
        {
            var stockMap = J.Obj(Prefs.gateway, "vendors");
            // Makes sure a "vendors" entry exists in Prefs.gateway.
            if (!Prefs.gateway.ContainsKey("vendors")) Prefs.gateway["vendors"] = stockMap;
            int vendorStage = J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage);
            // The key joins class and stage, so class "x" at stage 2 reads "x:2". This must match
            // the key built in SaveStock.
            string key = chosen + ":" + vendorStage;
            var stock = new List<Item>();
            foreach (object raw in J.Arr(stockMap, key))
            {
                // Entries that Item.FromData turns into null are skipped.
                Item item = Item.FromData(raw);
                if (item != null) stock.Add(item);
            }
            int rarityFloor = ItemCatalog.MinimumRarity(vendorStage, hero.level);
            // Item level is five per stage plus three, clamped to 1..MaxLevel. For example, stage
            // 2 gives 13.
            int itemLevel = Mathf.Clamp(vendorStage * 5 + 3, 1, GameData.MaxLevel);
            // Empty stock gets five items that cycle through the class's loot kinds. The first
            // three have rarity 1 and the last two rarity 2, each raised to rarityFloor if lower.
            // With a floor of 2 all five are rarity 2.
            if (stock.Count == 0)
            {
                string[] kinds = ItemCatalog.LootKinds(chosen);
                for (int i = 0; i < 5; i++)
                    stock.Add(ItemCatalog.Make(kinds[i % kinds.Length], Mathf.Max(rarityFloor, i < 3 ? 1 : 2), false, chosen, itemLevel, hero.level));
            }
            // Saved items below the current floor are remade with the same kind at the floor. This
            // can happen when the hero's level rises after the stock was saved.
            for (int i = 0; i < stock.Count; i++)
                if (stock[i].rarity < rarityFloor)
                    stock[i] = ItemCatalog.Make(stock[i].kind, rarityFloor, false, chosen, itemLevel, hero.level);
            SaveStock(stock);
            return stock;
        }
        /// <summary>
        /// Writes the stock under the same class-and-stage key that VendorStock reads.
        /// </summary>
        void SaveStock(List<Item> stock)
        {
            var data = new List<object>();
            foreach (Item item in stock) data.Add(item.ToData());
            var vendors = J.Obj(Prefs.gateway, "vendors");
            vendors[chosen + ":" + J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage)] = data;
            Prefs.gateway["vendors"] = vendors;
        }
        /// <summary>
        /// Rarity is clamped to 0–5 before indexing VendorPrices, so out-of-range rarities take the
        /// nearest end price.
        /// </summary>
        static int Price(Item item) { return VendorPrices[Mathf.Clamp(item.rarity, 0, 5)]; }
        /// <summary>
        /// Builds the vendor panel. "weapons" lists stock to buy, and any other kind offers a
        /// potion refill. Every kind lists backpack items to sell. Each action reopens the menu so
        /// gold and lists are current.
        /// </summary>
        void VendorMenu(string kind)
        {
            var actions = new List<System.ValueTuple<string, System.Action>> { System.ValueTuple.Create("RETURN TO TOWN", (System.Action)Resume) };
            if (kind == "weapons")
                foreach (Item stockItem in VendorStock())
                {
                    actions.Add(System.ValueTuple.Create(stockItem.name + " / " + ItemCatalog.RarityNames[Mathf.Clamp(stockItem.rarity, 0, 5)] + " / " + Price(stockItem) + " GOLD", (System.Action)(() => {
                        // A purchase checks gold first, then backpack room. Gold is taken only
                        // after AddItem succeeds. The bought item is then removed by uid from
                        // freshly loaded stock and saved.
                        if (hero.gold < Price(stockItem)) Toast("Not enough gold");
                        else if (!hero.AddItem(stockItem)) Toast("Make room in your backpack");
                        else { hero.gold -= Price(stockItem); var stock = VendorStock(); stock.RemoveAll(i => i.uid == stockItem.uid); SaveStock(stock); SaveLoadout(true); sound.Play("loot"); }
                        VendorMenu(kind);
                    })));
                }
            else actions.Add(System.ValueTuple.Create("REFILL POTION BELT / 25 GOLD", (System.Action)(() => { if (hero.potions >= hero.maxPotions) Toast("Potion belt already full"); else if (hero.gold < 25) Toast("Not enough gold"); else { hero.gold -= 25; hero.potions = hero.maxPotions; SaveLoadout(true); sound.Play("loot"); } VendorMenu(kind); })));
            // Sell entries come from a copy of the backpack taken when the menu is built.
            foreach (Item item in new List<Item>(hero.backpack))
            {
                // A per-iteration local is captured by the sell callback.
                Item sold = item;
                // Items sell for a quarter of their price, with a minimum of 5. For example, price
                // 100 sells for 25, and price 12 gives 3, which rises to 5.
                actions.Add(System.ValueTuple.Create("SELL " + sold.name + " / " + Mathf.Max(5, Price(sold) / 4) + " GOLD", (System.Action)(() => { hero.gold += Mathf.Max(5, Price(sold) / 4); hero.SellItem(sold.uid); SaveLoadout(true); sound.Play("coin"); VendorMenu(kind); })));
            }
            menus.ShowPanel(kind == "weapons" ? "ELI / FIELD EQUIPMENT" : "MARA / SUPPLIES", "Gold: " + hero.gold + "\nClass-compatible stock persists until the next chapter. Only backpack items can be sold here.", actions, kind == "weapons" ? "eli" : "mara");
        }
        /// <summary>
        /// Builds one panel section per style slot. A slot gets a reset option only when something
        /// is selected in it. Each entry is equipped, reported as earned elsewhere, or bought, and
        /// the panel is rebuilt after every pick.
        /// </summary>
        void StyleMenu()
        {
            var actions = new List<System.ValueTuple<string, System.Action>> { System.ValueTuple.Create("RETURN TO TOWN", (System.Action)Resume) };
            foreach (string slot in StyleCatalog.Slots)
            {
                string current = StyleCatalog.Selected(chosen, slot);
                if (current.Length > 0)
                {
                    // A per-iteration copy of the slot is captured by the reset callback.
                    string selectedSlot = slot;
                    actions.Add(System.ValueTuple.Create("USE DEFAULT " + slot.ToUpperInvariant(), (System.Action)(() => { StyleCatalog.Clear(chosen, selectedSlot); hero.ApplyStyle(); SaveLoadout(true); StyleMenu(); })));
                }
                foreach (var entry in StyleCatalog.Entries(chosen))
                {
                    if (J.S(entry, "slot", "") != slot) continue;
                    string id = J.S(entry, "id", "");
                    // The label shows the first matching status in this order: equipped, owned,
                    // earned-from source, then gold cost.
                    string status = current == id ? " / EQUIPPED" : StyleCatalog.Owns(chosen, id) ? " / OWNED" : J.Has(entry, "source") ? " / " + StyleCatalog.SourceLabel(J.S(entry, "source", "")) : " / " + J.I(entry, "cost", 0) + " GOLD";
                    actions.Add(System.ValueTuple.Create(J.S(entry, "name", "") + " / " + J.S(entry, "description", "") + status, (System.Action)(() => {
                        // Owned entries are equipped. Entries with a "source" cannot be bought and
                        // only show where they are earned. Anything else goes through Purchase,
                        // which reports failure as not enough gold.
                        if (StyleCatalog.Owns(chosen, id)) StyleCatalog.Equip(chosen, id);
                        else if (J.Has(entry, "source")) Toast("Earned from " + StyleCatalog.SourceLabel(J.S(entry, "source", "")).ToLowerInvariant());
                        else if (!StyleCatalog.Purchase(hero, id)) Toast("Not enough gold");
                        // The style is reapplied and saved after every pick, including failed
                        // ones.
                        hero.ApplyStyle(); SaveLoadout(true);
                        StyleMenu();
                    })));
                }
            }
            menus.ShowPanel("MIX / STYLE ATELIER", "Gold: " + hero.gold + "\nAttire, skill effects and footwork signals change appearance only. Your build and item stats stay the same.", actions, "mara");
        }
        void TravelMenu()
        {
            // The origin stage is clamped to 0–5 so it stays inside StageNames.
            int originStage = Mathf.Clamp(J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage), 0, 5);
            string originName = GameData.StageNames[originStage];
            var actions = new List<System.ValueTuple<string, System.Action>> { System.ValueTuple.Create("RETURN TO " + originName.ToUpperInvariant(), (System.Action)LeaveHaven) };
            // The lookout adds an exit to the capital.
            if (HavenSite == "lookout") actions.Add(System.ValueTuple.Create("EXIT TO CAPITAL REFUGE", (System.Action)(() => SwitchHaven("capital"))));
            // Arlington offers the capital, and any other site offers Arlington. From the lookout,
            // this second option therefore goes to Arlington.
            if (CapitalAvailable) actions.Add(System.ValueTuple.Create(HavenSite == "arlington" ? "TRAVEL TO CAPITAL REFUGE" : "TRAVEL TO ARLINGTON HAVEN", (System.Action)(() => SwitchHaven(HavenSite == "arlington" ? "capital" : "arlington"))));
            if (Prefs.fullCampaignCompleted || Prefs.campaignComplete) actions.Add(System.ValueTuple.Create("ENDGAME OPERATIONS", (System.Action)OperationsMenu));
            actions.Add(System.ValueTuple.Create("STAY IN " + HavenTitle.ToUpperInvariant(), (System.Action)Resume));
            menus.ShowPanel("SAFEHOUSE TRANSIT / TEAM CHANNEL", "Return to " + originName + " where you left. The next chapter opens through that chapter's boss exit.", actions, chosen == "lyra" ? "eli" : "lyra");
        }
        void OperationsMenu() {
            // The level requirement note is added when the hero is not eligible. All options are
            // listed either way.
            string requirement = EndgameAccount.Eligible(hero) ? "" : "\n\nReach level 30 with this hero to launch endgame activities.";
            menus.ShowPanel(HavenTitle.ToUpperInvariant() + " / ENDGAME OPERATIONS", "The city is safe. The war with Deadcode continues. Choose an activity or use the hub gates." + requirement,
                new List<System.ValueTuple<string, System.Action>> { System.ValueTuple.Create("THE DEADNET / CHOOSE DEPTH", (System.Action)menus.ShowEndgame), System.ValueTuple.Create("SERVER SLAM / ARENA UPLINK", (System.Action)ShowSlamMenu), System.ValueTuple.Create("OVERCLOCK / FORGE / RECORDS", (System.Action)menus.ShowEndgame), System.ValueTuple.Create("RETURN TO CAMPAIGN LOCATION", (System.Action)LeaveHaven), System.ValueTuple.Create("BACK", (System.Action)Resume) }, "eli"); }
        /// <summary>
        /// After campaign completion this shows the endgame briefing with account counters and
        /// returns. Otherwise it shows the chapter briefing for the stage saved in hub_return.
        /// </summary>
        void BriefingMenu() {
            if (Prefs.fullCampaignCompleted || Prefs.campaignComplete) {
                var data = EndgameAccount.Data();
                menus.ShowPanel(HavenTitle.ToUpperInvariant() + " / WAR OPERATIONS", "Chaos is dead. We saved the city. Deadcode is still expanding beyond it.\n\n" +
                    "Deadnet: free captive profiles and destroy active enemy nodes.\nServer Slam: intercept Deadcode assault forces before they reach the city.\n\n" +
                    J.I(data, "recovered_profiles", 0) + " profiles restored / " + J.I(data, "contained_rounds", 0) + " attack rounds contained.\n\n" +
                    string.Join("\n", StoryArcs.RefugeNews(5, true)),
                    new List<System.ValueTuple<string, System.Action>> { System.ValueTuple.Create("CHOOSE ENDGAME ACTIVITY", (System.Action)OperationsMenu), System.ValueTuple.Create("RETURN TO TOWN", (System.Action)Resume) }, "eli");
                return;
            }
            int departureStage = Mathf.Clamp(J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage), 0, 5);
            // The opening text depends on the site first. In Arlington it then depends on whether
            // the chosen hero is "lyra".
            string cast = HavenSite != "arlington" ? "The Breakline runs its main watch from the DC lookout. Field armory, Sweatbox gaming rigs and the city watch floor share one roof. " : chosen == "lyra" ? "NightFire scouts the route, Lightstorm tracks Reality Bleed, and Darius protects the evacuees while you take point. " : "Lyra keeps the route open from her home command room. ";
            var openingNews = StoryArcs.RefugeNews(departureStage, false);
            // Only the last news line for the departure stage is shown, and nothing is added when
            // the list is empty.
            menus.ShowPanel(HavenTitle.ToUpperInvariant() + " / OPERATIONS", cast + "Trade, rest at the clinic, store equipment, or use safehouse transit.\n\nCurrent mission: " + ChapterTitle(departureStage) + (openingNews.Count > 0 ? "\n\n" + openingNews[openingNews.Count - 1] : ""), new List<System.ValueTuple<string, System.Action>> { System.ValueTuple.Create("CAMPAIGN TRANSIT", (System.Action)TravelMenu), System.ValueTuple.Create("RETURN TO TOWN", (System.Action)Resume) }, "eli");
        }
        public bool LookoutPractice { get; private set; }
        /// <summary>
        /// Time is rounded up and damage to the nearest whole number. For example, 12.3 s and 250.6
        /// damage read "13s / 251 damage".
        /// </summary>
        public string LookoutPracticeProgress() { return Mathf.CeilToInt(practiceTime) + "s / " + Mathf.RoundToInt(practiceDamage) + " damage / " + practiceKills + " targets"; }
        /// <summary>
        /// Creates the records dictionary on first access so later reads and writes share one
        /// stored entry.
        /// </summary>
        Dictionary<string, object> LookoutRecords { get { if (!Prefs.gateway.ContainsKey("lookout_records")) Prefs.gateway["lookout_records"] = new Dictionary<string, object>(); return J.Obj(Prefs.gateway, "lookout_records"); } }
        /// <summary>
        /// Records are kept per class and mode, for example "x:range" or "x:simulation". While a
        /// session runs, the start option is replaced by a stop option.
        /// </summary>
        public void LookoutPracticeMenu(bool simulation)
        {
            string key = chosen + (simulation ? ":simulation" : ":range");
            string best = "Best: " + J.I(LookoutRecords, key, 0) + (simulation ? " targets cleared" : " damage in 30s");
            var actions = new List<System.ValueTuple<string, System.Action>>();
            if (LookoutPractice) actions.Add(System.ValueTuple.Create("STOP SESSION / RESTORE LOADOUT", (System.Action)(() => { FinishLookoutPractice(false); Resume(); })));
            else actions.Add(System.ValueTuple.Create(simulation ? "START 45s COMBAT SIMULATION" : "START 30s DAMAGE BENCHMARK", (System.Action)(() => StartLookoutPractice(simulation))));
            // Opening the skill tree ends any running session first.
            actions.Add(System.ValueTuple.Create("SKILL TREE / CHANGE BUILD", (System.Action)(() => { FinishLookoutPractice(false); ShowSkills(); })));
            actions.Add(System.ValueTuple.Create("BACK", (System.Action)Resume));
            menus.ShowPanel(simulation ? "LYRA / BUILD SIMULATOR" : "DARIUS / TARGET RANGE", (simulation ? "Fight repeating mixed enemy packs with your current build. You are protected from death." : "Test your skills against three stationary targets. Compare damage totals as you change equipment and skill branches.") + "\n\n" + best + "\nNo experience, loot or campaign progress. Health, resource and potions are restored afterwards. Pause freezes the clock.", actions, simulation ? "lyra" : "paladin");
        }
        /// <summary>
        /// Starts a session only in the lookout hub, with a hero and no session already running.
        /// Otherwise it returns false.
        /// </summary>
        public bool StartLookoutPractice(bool simulation)
        {
            if (!InHaven || HavenSite != "lookout" || hero == null || LookoutPractice) return false;
            // The loadout, hp, resource, potions, position and godMode are kept so the session can
            // be undone when it finishes.
            practiceLoadout = hero.Snapshot();
            practiceHp = hero.hp; practiceResource = hero.resource; practicePotions = hero.potions;
            practiceReturn = hero.Position; practiceGodMode = hero.godMode;
            LookoutPractice = true; lookoutSimulation = simulation;
            // Simulation runs for 45 s and the range for 30 s, and the counters restart at zero.
            practiceTime = simulation ? 45 : 30; practiceDamage = 0; practiceKills = 0;
            // God mode protects the hero during the session. The previous value was saved above.
            hero.godMode = true; hero.Position = world.NearestWalkable(Iso.World(simulation ? new Vector2(64, 28) : new Vector2(43, 10)));
            PracticePack(); EnterPlay(); SnapCamera();
            objective = simulation ? "COMBAT SIMULATOR / Test your current build" : "TARGET RANGE / Deal damage for 30 seconds";
            return true;
        }
        /// <summary>
        /// Spawns three practice enemies. Simulation mixes three kinds, and the range uses three of
        /// one kind as training dummies.
        /// </summary>
        void PracticePack()
        {
            string[] kinds = lookoutSimulation ? new[] { "wolf", "masked_usher", "fox_mage" } : new[] { "masked_usher", "masked_usher", "masked_usher" };
            for (int i = 0; i < 3; i++)
            {
                // Simulation targets stand at cells 61, 64 and 67 on row 30. Range targets stand
                // at cells 38, 42 and 46 on row 10.
                Vector2 at = lookoutSimulation ? new Vector2(61 + i * 3, 30) : new Vector2(38 + i * 4, 10);
                var target = SpawnEnemy(kinds[i], world.NearestWalkable(Iso.World(at)), false);
                target.practice = true; target.trainingDummy = !lookoutSimulation;
                target.displayName = lookoutSimulation ? "SIMULATED / " + target.displayName : "RANGE TARGET " + (i + 1);
                // Simulation targets get at least 100 hp or five times hero power; range
                // targets get 1e6 hp and zero armor so they survive the whole benchmark and damage
                // is measured raw.
                target.maxHp = target.hp = lookoutSimulation ? Mathf.Max(100f, hero.Power() * 5) : 1e6f;
                target.armor = lookoutSimulation ? target.armor : 0;
            }
        }
        /// <summary>
        /// Damage counts in both modes while a session runs.
        /// </summary>
        public void LookoutHit(float damage) { if (LookoutPractice) practiceDamage += damage; }
        /// <summary>
        /// Kills count only in simulation mode.
        /// </summary>
        void LookoutPracticeKill() { if (LookoutPractice && lookoutSimulation) practiceKills++; }
        /// <summary>
        /// Counts down the session clock and ends the session at zero. In simulation it respawns a
        /// pack once no live practice enemy remains, and it ends the session if the hero leaves the
        /// practice area.
        /// </summary>
        void TickLookoutPractice(float dt)
        {
            if (!LookoutPractice) return;
            practiceTime -= dt;
            if (practiceTime <= 0) { FinishLookoutPractice(true); return; }
            // Null or dead enemies do not count, so a fresh pack appears once every practice enemy
            // is gone.
            if (lookoutSimulation && foes.FindAll(f => f != null && f.practice && !f.dead).Count == 0) PracticePack();
            var cell = Iso.Cell(hero.Position);
            // The practice area is cells 32–72 on x and 6–34 on y, which holds both start points
            // and all target positions.
            if (cell.x < 32 || cell.x > 72 || cell.y < 6 || cell.y > 34) FinishLookoutPractice(false);
        }
    }
}
