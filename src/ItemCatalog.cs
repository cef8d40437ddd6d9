using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// One gear kind: display name, slot, grid footprint, the classes that may wear it and its
    /// level 1 Common rolls.
    /// </summary>
    public class ItemTypeInfo
    {
        public string name, slot;
        public int w, h;
        public string[] classes;
        public float health, armor, power, haste;
    }

    /// <summary>
    /// Gear kinds, rarities, perks and the grid rules for backpack and stash. Rolls are fixed by
    /// kind, rarity and item level; attributes and perks give two items of a kind their character.
    /// </summary>
    public static class ItemCatalog
    {
        static readonly string[] Everyone = { "seltavik", "angela", "lyra", "paladin", "codebreaker" };
        static readonly string[] Wanderers = { "seltavik", "angela", "codebreaker" };
        static ItemTypeInfo T(string name, string slot, int w, int h, string[] classes, float health = 0, float armor = 0, float power = 0, float haste = 0)
            => new ItemTypeInfo { name = name, slot = slot, w = w, h = h, classes = classes, health = health, armor = armor, power = power, haste = haste };
        static string[] Only(string hero) => new[] { hero };

        public static readonly Dictionary<string, ItemTypeInfo> Types = new Dictionary<string, ItemTypeInfo> {
            ["bow"] = T("Ember Bow", "weapon", 2, 3, Only("seltavik"), power: .04f),
            ["quiver"] = T("Quiver", "offhand", 1, 2, Only("seltavik"), power: .012f, haste: .01f),
            // The staff is two-handed: Hero.Equip clears the offhand when it goes on.
            ["staff"] = T("Storm Staff", "weapon", 1, 4, Only("angela"), power: .05f),
            ["wand"] = T("Wand", "weapon", 1, 2, Only("angela"), power: .03f),
            ["focus"] = T("Arcane Focus", "offhand", 2, 2, Only("angela"), power: .015f, haste: .008f),
            ["blaster"] = T("Plasma Blaster", "weapon", 2, 2, Only("lyra"), power: .04f),
            ["battery"] = T("Battery Pack", "offhand", 1, 2, Only("lyra"), power: .008f, haste: .015f),
            ["energy_hammer"] = T("Energy Hammer", "weapon", 2, 3, Only("paladin"), power: .045f),
            ["baton"] = T("Shock Baton", "weapon", 1, 3, Only("codebreaker"), power: .04f),
            ["counter_bracer"] = T("Counter Bracer", "offhand", 2, 2, Only("codebreaker"), armor: .3f, haste: .01f),
            ["hood"] = T("Hood", "head", 2, 2, Wanderers, health: 10, armor: .3f),
            ["headset"] = T("Signal Headset", "head", 2, 2, Only("lyra"), health: 8, armor: .2f, haste: .006f),
            ["oath_visor"] = T("Oath Visor", "head", 2, 2, Only("paladin"), health: 11, armor: .4f),
            ["armor"] = T("Armor", "body", 2, 3, Wanderers, health: 16, armor: .6f),
            ["tech_jacket"] = T("Tech Jacket", "body", 2, 3, Only("lyra"), health: 14, armor: .5f, haste: .006f),
            ["sanctum_plate"] = T("Sanctum Plate", "body", 2, 3, Only("paladin"), health: 18, armor: .8f),
            ["gloves"] = T("Gloves", "hands", 2, 2, Everyone, armor: .25f, haste: .008f),
            ["boots"] = T("Boots", "feet", 2, 2, Everyone, health: 8, armor: .25f),
            ["belt"] = T("Belt", "belt", 2, 1, Everyone, health: 12, armor: .1f),
            ["ring"] = T("Ring", "ring", 1, 1, Wanderers, power: .012f, haste: .006f),
            ["circuit_ring"] = T("Circuit Ring", "ring", 1, 1, Only("lyra"), power: .01f, haste: .01f),
            ["oath_signet"] = T("Oath Signet", "ring", 1, 1, Only("paladin"), health: 4, power: .012f),
            ["amulet"] = T("Amulet", "amulet", 1, 1, Everyone, health: 6, power: .015f),
        };

        public static readonly string[] RarityNames = { "Common", "Fine", "Great", "Legendary", "Mythic", "Perfected" };
        public static readonly Color[] Colors = { V.Hex("c9c1b2"), V.Hex("6f9bff"), V.Hex("f1d36b"), V.Hex("ff9234"), V.Hex("cc73ff"), V.Hex("ff4f6d") };
        /// <summary>
        /// Roll multiplier per rarity; Perfected shares the Mythic base. Mythic stays more than 1.43
        /// times Legendary so a Tier III Legendary never catches an untiered Mythic.
        /// </summary>
        static readonly float[] RarityScale = { 1f, 1.2f, 1.45f, 1.8f, 2.6f, 2.6f };
        /// <summary>Backpack and stash grids are ten cells wide; the row count is passed in.</summary>
        public const int GridColumns = 10;

        static readonly Dictionary<string, (string id, string name, string minor, string major)[]> Perks = new Dictionary<string, (string, string, string, string)[]> {
            ["seltavik"] = new[] {
                ("ember_barrage", "Ember Barrage", "Every third basic shot adds two side arrows.", "Every second basic shot adds two stronger side arrows."),
                ("shadow_guard", "Shadow Guard", "Shadow Step cuts damage taken by 25% for 3 s.", "Shadow Step cuts damage taken by 40% for 5 s."),
                ("cinder_hunter", "Cinder Hunter", "Arrows deal 18% more to burning foes.", "Arrows deal 35% more to burning foes.") },
            ["angela"] = new[] {
                ("blink_well", "Blink Well", "Blink restores 10 Arcane Power and leaves a small nova.", "Blink restores 20 Arcane Power and leaves a strong nova."),
                ("mana_spring", "Mana Spring", "Skills other than Blink refund 3 Arcane Power.", "Skills other than Blink refund 6 Arcane Power."),
                ("arcane_echo", "Arcane Echo", "Every third skill echoes as an arcane burst.", "Every second skill echoes as a strong arcane burst."),
                ("event_horizon", "Event Horizon", "Gravity wells collapse for double damage.", "Gravity wells collapse for four times damage.") },
            ["lyra"] = new[] {
                ("mech_link", "Mech Link", "The mech lasts 2 s longer and hits 10% harder.", "The mech lasts 4 s longer and hits 20% harder."),
                ("pulse_repeater", "Pulse Repeater", "Every third plasma shot adds two side bolts.", "Every third plasma shot adds two strong side bolts."),
                ("drone_network", "Drone Network", "Drone bombs deal 25% more damage.", "Drone bombs deal 50% more damage."),
                ("kinetic_guard", "Kinetic Guard", "Jet Dash cuts damage taken by 25% for 4 s.", "Jet Dash cuts damage taken by 35% for 5 s.") },
            ["paladin"] = new[] {
                ("thunder_oath", "Thunder Oath", "Heavy strikes call holy bursts on up to three foes.", "Heavy strikes call strong holy bursts on up to three foes."),
                ("aegis_oath", "Aegis Oath", "Protective Field lasts 1 s longer.", "Protective Field lasts 2 s longer."),
                ("protocol_core", "Protocol Core", "Darius Protocol lasts 1 s longer and adds 10% power.", "Darius Protocol lasts 2 s longer and adds 20% power.") },
            ["codebreaker"] = new[] {
                ("counter_sync", "Counter Sync", "Counters restore 5 more Sync.", "Counters restore 10 more Sync."),
                ("codec_finisher", "Codec Finisher", "The third basic strike deals 15% more.", "The third basic strike deals 30% more.") },
        };

        static readonly Dictionary<string, string[]> lootKinds = new Dictionary<string, string[]>();
        /// <summary>Every kind the class may wear, in catalog order (weapon first).</summary>
        public static string[] LootKinds(string heroKind)
        {
            if (!lootKinds.TryGetValue(heroKind ?? "", out var kinds))
                lootKinds[heroKind ?? ""] = kinds = Types.Where(t => Array.IndexOf(t.Value.classes, heroKind) >= 0).Select(t => t.Key).ToArray();
            return kinds;
        }
        public static bool Compatible(Item item, string heroKind)
            => item != null && item.kind != null && Types.TryGetValue(item.kind, out var type) && Array.IndexOf(type.classes, heroKind) >= 0;
        public static string Requirement(Item item)
        {
            if (item == null || item.kind == null || !Types.TryGetValue(item.kind, out var type)) return "";
            return "Requires " + string.Join(" / ", type.classes.Select(c => GameData.Classes.TryGetValue(c, out var hc) ? hc.name : c));
        }

        public static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// Builds an item. bind gives it its class perk at once (gear that is equipped without
        /// passing through the backpack). Loot never lags more than four levels behind the hero
        /// who gets it; heroLevel -1 (starter gear) keeps itemLevel.
        /// </summary>
        public static Item Make(string kind, int rarity, bool bind, string heroKind, int itemLevel, int heroLevel)
        {
            var type = Types[kind];
            rarity = Mathf.Clamp(rarity, 0, 5);
            int level = Mathf.Clamp(heroLevel < 0 ? itemLevel : Mathf.Max(itemLevel, heroLevel - 4), 1, GameData.MaxLevel);
            // Rolls grow 10% of the level 1 value per level: level 30 is 3.9 times level 1.
            float scale = (1 + 0.1f * (level - 1)) * RarityScale[rarity];
            var item = new Item {
                uid = NewId(), kind = kind, slot = type.slot, w = type.w, h = type.h, rarity = rarity, itemLevel = level,
                name = rarity == 0 ? type.name : RarityNames[rarity] + " " + type.name,
                health = Mathf.RoundToInt(type.health * scale), armor = type.armor * scale, power = type.power * scale, haste = type.haste * scale
            };
            // One attribute per rarity step, at most three; the first is the class's primary.
            var open = new List<string>(GameData.AttributeKeys);
            for (int i = 0; i < Mathf.Min(rarity, 3); i++)
            {
                string key = i == 0 && heroKind != null && GameData.Classes.TryGetValue(heroKind, out var hc) ? hc.primaryAttribute : open[UnityEngine.Random.Range(0, open.Count)];
                open.Remove(key);
                item.attributes[key] = Mathf.Max(1, Mathf.RoundToInt((2 + level * 0.5f) * (1 + 0.25f * rarity) * UnityEngine.Random.Range(0.8f, 1.2f)));
            }
            if (bind) BindPerk(item, heroKind);
            return item;
        }

        /// <summary>A copy: callers add and subtract on the result.</summary>
        public static Dictionary<string, int> Attributes(Item item) => new Dictionary<string, int>(item.attributes);

        /// <summary>
        /// Great and better gear takes one perk of the class that first carries it; once bound it
        /// stays, so another class gets nothing from it.
        /// </summary>
        public static void BindPerk(Item item, string heroKind)
        {
            if (item == null || item.rarity < 2 || !string.IsNullOrEmpty(item.perk) || !Compatible(item, heroKind) || !Perks.TryGetValue(heroKind, out var table)) return;
            item.perk = table[PerkReroll.StableHash(item.uid) % table.Length].id;
        }
        /// <summary>Rank 2 from Legendary up; null when the bound perk is not this class's.</summary>
        public static Perk PerkOf(Item item, string heroKind)
        {
            if (item == null || string.IsNullOrEmpty(item.perk) || heroKind == null || !Perks.TryGetValue(heroKind, out var table)) return null;
            foreach (var p in table)
            {
                if (p.id != item.perk) continue;
                int value = item.rarity >= 3 ? 2 : 1;
                return new Perk { id = p.id, name = p.name, value = value, lines = new[] { value == 2 ? p.major : p.minor } };
            }
            return null;
        }

        /// <summary>The ground sprite, beside the icon named by the kind (as potion / potion_drop).</summary>
        public static string DropName(string kind) => kind + "_drop";
        /// <summary>Cell in the paladin gear sheet, or -1.</summary>
        public static int PaladinIcon(string kind) => Array.IndexOf(new[] { "energy_hammer", "oath_visor", "sanctum_plate", "oath_signet" }, kind);
        /// <summary>Entry in Lyra's gear regions, or -1.</summary>
        public static int TechIcon(string kind) => Array.IndexOf(new[] { "headset", "tech_jacket", "circuit_ring" }, kind);

        /// <summary>First free cell, row by row, or (-1,-1) when the item fits nowhere.</summary>
        public static Vector2Int FindSpace(List<Item> grid, Item item, int rows = Hero.BackpackRows)
        {
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < GridColumns; x++)
                    if (Fits(grid, item, new Vector2Int(x, y), rows, item.uid)) return new Vector2Int(x, y);
            return new Vector2Int(-1, -1);
        }
        /// <summary>Inside the grid and overlapping no item but the one with ignoreUid.</summary>
        public static bool Fits(List<Item> grid, Item item, Vector2Int at, int rows, string ignoreUid)
        {
            if (item == null || at.x < 0 || at.y < 0 || at.x + item.w > GridColumns || at.y + item.h > rows) return false;
            foreach (var other in grid)
                if (other.uid != ignoreUid && at.x < other.at.x + other.w && other.at.x < at.x + item.w
                    && at.y < other.at.y + other.h && other.at.y < at.y + item.h) return false;
            return true;
        }

        /// <summary>
        /// Campaign rarity: later chapters shift the roll up, elites and caches by .3 and bosses by
        /// .5 with Great at least; then the hero-level rule of Eligible applies.
        /// </summary>
        public static int RollRarity(bool elite, bool boss, int stage, int heroLevel)
        {
            float roll = UnityEngine.Random.value + stage * 0.05f + (boss ? 0.5f : elite ? 0.3f : 0);
            int rarity = roll > 1.05f ? 3 : roll > 0.85f ? 2 : roll > 0.5f ? 1 : 0;
            return Eligible(boss ? Mathf.Max(2, rarity) : rarity, heroLevel);
        }
        /// <summary>No Common gear from level 3 or chapter 2 on; Great at least from level 20 or chapter 5.</summary>
        public static int MinimumRarity(int stage, int heroLevel) => heroLevel >= 20 || stage >= 4 ? 2 : heroLevel >= 3 || stage >= 1 ? 1 : 0;
        /// <summary>Campaign gear is Fine at least from level 3 and Great at most below level 10, Legendary above.</summary>
        public static int Eligible(int rarity, int heroLevel) => Mathf.Clamp(rarity, heroLevel >= 3 ? 1 : 0, heroLevel >= 10 ? 3 : 2);
        public static float EquipmentChance(int stage) => 0.1f + 0.015f * stage;
    }
}
