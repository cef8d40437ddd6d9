/*
 * ItemTests calls ItemCatalog directly, with no engine, to cover how Make scales items, which
 * kinds and perks a class gets and how the grid finds free cells. ItemSaveTests needs GameObjects
 * and the static Prefs, EndgameAccount and EngineHost, so it joins the Engine collection. One of
 * its tests round-trips a hero's gear through a real Prefs file and compares every public Item
 * field. The other upgrades a hood through GearTiers and checks effective stats and salvage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SeltaVik.Tests
{
    public class ItemTests
    {
        [Fact]
        public void MakeScalesByClassLevelAndRarity()
        {
            // The second argument comes back as the rarity (3), and with 30, 30 the item level is
            // 30.
            var bow = ItemCatalog.Make("bow", 3, false, "seltavik", 30, 30);
            Assert.Equal(("weapon", 3, 30), (bow.slot, bow.rarity, bow.itemLevel));
            var attrs = ItemCatalog.Attributes(bow);
            Assert.Equal(3, attrs.Count);
            // Attributes keeps an order, and for this bow its first key is dexterity.
            Assert.Equal("dexterity", attrs.Keys.First());
            // The same rarity-3 bow made with 1, -1 must have under a 3.8th of this one's power.
            Assert.True(bow.power > ItemCatalog.Make("bow", 3, false, "seltavik", 1, -1).power * 3.8f);
            // The endgame balance rule: a +12% rolled Tier III Legendary stays below a -12% Mythic.
            Assert.True(bow.power * 1.12f * 1.12f < ItemCatalog.Make("bow", 4, false, "seltavik", 30, 30).power * 0.88f);
            // The item level is not simply either argument: 3, 20 gives 16.
            Assert.Equal(16, ItemCatalog.Make("ring", 1, false, "seltavik", 3, 20).itemLevel);
            Assert.Empty(ItemCatalog.Attributes(ItemCatalog.Make("armor", 0, true, "seltavik", 1, -1)));
        }

        [Fact]
        public void ClassesWearTheirOwnKindsAndPerks()
        {
            // Every class needs at least one loot kind for each of the eight slots listed below.
            foreach (string cls in GameData.Classes.Keys)
            {
                var kinds = ItemCatalog.LootKinds(cls);
                foreach (string slot in new[] { "weapon", "head", "body", "hands", "feet", "belt", "ring", "amulet" })
                    Assert.Contains(kinds, k => ItemCatalog.Types[k].slot == slot);
            }
            var hood = ItemCatalog.Make("hood", 3, false, "seltavik", 20, 20);
            Assert.True(ItemCatalog.Compatible(hood, "angela"));
            Assert.False(ItemCatalog.Compatible(hood, "lyra"));
            Assert.False(ItemCatalog.Compatible(ItemCatalog.Make("staff", 3, false, "angela", 20, 20), "seltavik"));
            // After BindPerk for seltavik, PerkOf gives a value of 2 for that hero and null for
            // angela.
            ItemCatalog.BindPerk(hood, "seltavik");
            Assert.Equal(2, ItemCatalog.PerkOf(hood, "seltavik").value);
            Assert.Null(ItemCatalog.PerkOf(hood, "angela"));
            var common = ItemCatalog.Make("hood", 1, true, "seltavik", 20, 20);
            // The common hood never had a perk bound, and PerkOf reports null for it.
            Assert.Null(ItemCatalog.PerkOf(common, "seltavik"));
        }

        [Fact]
        public void GridPlacesRowByRowUntilFull()
        {
            var bag = new List<Item>();
            var bow = ItemCatalog.Make("bow", 1, false, "seltavik", 5, 5);
            bow.at = ItemCatalog.FindSpace(bag, bow); bag.Add(bow);
            var ring = ItemCatalog.Make("ring", 1, false, "seltavik", 5, 5);
            // The ring's first free cell is (2, 0), right after the bow in row 0.
            Assert.Equal(new Vector2Int(2, 0), ItemCatalog.FindSpace(bag, ring));
            // The last argument is the uid left out of the overlap test, so an item can be checked
            // against its own current place, as the bow is at (1, 1).
            Assert.False(ItemCatalog.Fits(bag, ring, new Vector2Int(1, 2), Hero.BackpackRows, ring.uid));
            Assert.True(ItemCatalog.Fits(bag, bow, new Vector2Int(1, 1), Hero.BackpackRows, bow.uid));
            Assert.False(ItemCatalog.Fits(bag, bow, new Vector2Int(9, 0), Hero.BackpackRows, bow.uid));
            // Thirty-four more rings fill the bag, and every one still gets a cell.
            for (int i = 0; i < 34; i++) { var r = ItemCatalog.Make("ring", 0, false, "seltavik", 1, -1); r.at = ItemCatalog.FindSpace(bag, r); bag.Add(r); }
            Assert.True(bag.All(i => i.at.x >= 0));
            // A negative x is how FindSpace reports that no cell is free.
            Assert.True(ItemCatalog.FindSpace(bag, ring).x < 0);
            // Searched over StashRows, the same full bag has room at the start of row 4.
            Assert.Equal(new Vector2Int(0, 4), ItemCatalog.FindSpace(bag, ring, Hero.StashRows));
        }
    }

    /// <summary>
    /// Creates GameObjects and changes static Prefs and engine state, so it must not run alongside
    /// other Engine tests.
    /// </summary>
    [Collection("Engine")]
    public class ItemSaveTests
    {
        [Fact]
        public void BackpackSurvivesSnapshotSaveAndLoad()
        {
            // A unique temp file per run; the cleanup also removes the .bak and .tmp files beside
            // it.
            string path = Path.Combine(Path.GetTempPath(), "seltavik_items_" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                Prefs.UseFile(path);
                // Both the saved hero and the restored one start from this same bare seltavik.
                Hero Make() { var h = new GameObject("Hero").AddComponent<Hero>(); h.kind = "seltavik"; h.stats = GameData.Classes["seltavik"]; return h; }
                var hero = Make();
                var bow = ItemCatalog.Make("bow", 4, true, "seltavik", 30, 30);
                // Sets the endgame fields too, so the round trip covers tier, investment, set,
                // perk and reroll options.
                bow.tier = 2; bow.invested = 170; bow.setId = "seltavik_0"; bow.perfectedPerk = "execution"; bow.rerollOptions = new List<string> { "phase", "breach" };
                hero.equipped["weapon"] = bow;
                // One item of each seltavik loot kind must fit into the backpack.
                foreach (string kind in ItemCatalog.LootKinds("seltavik")) Assert.True(hero.AddItem(ItemCatalog.Make(kind, 3, false, "seltavik", 25, 25)));
                // A focus made for angela sits in seltavik's offhand, to exercise the move on
                // restore.
                hero.equipped["offhand"] = ItemCatalog.Make("focus", 2, false, "angela", 10, 10);
                Prefs.loadouts["seltavik"] = hero.Snapshot();
                Prefs.Save(false);
                // Clearing loadouts before Load means the restored data can only come from the
                // file.
                Prefs.loadouts = new Dictionary<string, object>();
                Prefs.Load();
                var back = Make();
                back.Restore(J.Obj(Prefs.loadouts, "seltavik"));
                // Every field of every item comes back as it was.
                string Dump(Item i) => string.Join("|", typeof(Item).GetFields().Select(f => f.Name + "=" + Json.Write(f.GetValue(i))));
                Assert.Equal(hero.backpack.Select(Dump), back.backpack.Select(Dump));
                Assert.Equal(Dump(bow), Dump(back.equipped["weapon"]));
                // The angela focus cannot stay on a seltavik: it moves to the stash.
                Assert.False(back.equipped.ContainsKey("offhand"));
                // Single requires the stash to hold exactly one item, the moved focus.
                Assert.Equal("focus", back.stash.Single().kind);
                Assert.Null(Item.FromData(null));
                // A record whose kind is unknown, here "spoon", gives null as well.
                Assert.Null(Item.FromData(new Dictionary<string, object> { ["uid"] = "x", ["kind"] = "spoon" }));
            }
            finally
            {
                foreach (string f in new[] { path, path + ".bak", path + ".tmp" }) if (File.Exists(f)) File.Delete(f);
                // Detaches Prefs from the temp file and resets loadouts and the engine, so the
                // next Engine test starts clean.
                Prefs.UseFile(null); Prefs.loadouts = new Dictionary<string, object>();
                EngineHost.Reset();
            }
        }

        [Fact]
        public void TiersScaleEffectiveStatsAndSalvageRefundsInvestment()
        {
            Prefs.endgame = new Dictionary<string, object>();
            // 1000 materials must cover the two upgrades that follow.
            EndgameAccount.Materials = 1000;
            var hood = ItemCatalog.Make("hood", 3, false, "seltavik", 30, 30);
            // The base values are kept to compare against after the upgrades.
            int health = hood.health; float armor = hood.armor;
            Assert.True(GearTiers.Upgrade(hood, out _) && GearTiers.Upgrade(hood, out _));
            Assert.True(GearTiers.Bonus(2) > 0);
            Assert.Equal(Mathf.RoundToInt(health * (1 + GearTiers.Bonus(2))), hood.EffHealth);
            // The armor is compared to 5 decimal places, since it is a float product.
            Assert.Equal(armor * (1 + GearTiers.Bonus(2)), hood.EffArmor, 5);
            // Upgrading leaves the base fields unchanged; tiers show only through EffHealth and
            // EffArmor.
            Assert.Equal((health, armor), (hood.health, hood.armor));
            Assert.Equal(" (" + GearTiers.TierName(2) + ")", hood.TierTag);
            // Salvage is the base value plus 60% of the cost to reach tier 2, rounded down. A cost
            // of 170, for example, would refund 102.
            Assert.Equal(GearTiers.SalvageBase(hood) + Mathf.FloorToInt(GearTiers.CostTo(hood, 2) * 0.6f), GearTiers.SalvageValue(hood));
            // A rarity-2 hood is not eligible for tiers.
            Assert.False(GearTiers.Eligible(ItemCatalog.Make("hood", 2, false, "seltavik", 30, 30)));
        }
    }
}
