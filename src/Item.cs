using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// One piece of gear. The stored rolls (health, armor, power, haste) never change with forge
    /// tiers; the Eff values add the tier bonus on top of them. w and h are the grid footprint and
    /// at the top-left cell in the backpack or stash.
    /// </summary>
    public class Item
    {
        public string uid, kind, name, slot, setId = "", perfectedPerk = "", perk = "";
        public int rarity, itemLevel = 1, tier, invested, calibration, legacyCalibration, rerolls;
        public int w = 1, h = 1, health;
        public Vector2Int at;
        public float power, armor, haste;
        public List<string> rerollOptions = new List<string>();
        public Dictionary<string, int> attributes = new Dictionary<string, int>();

        float TierScale => 1 + GearTiers.Bonus(tier);
        public int EffHealth => Mathf.RoundToInt(health * TierScale);
        public float EffPower => power * TierScale;
        public float EffArmor => armor * TierScale;
        public float EffHaste => haste * TierScale;
        public string TierTag => tier > 0 ? " (" + GearTiers.TierName(tier) + ")" : "";

        public Dictionary<string, object> ToData()
        {
            var attrs = new Dictionary<string, object>();
            foreach (var pair in attributes) attrs[pair.Key] = pair.Value;
            return new Dictionary<string, object> {
                ["uid"] = uid, ["kind"] = kind, ["name"] = name, ["rarity"] = rarity, ["item_level"] = itemLevel,
                ["tier"] = tier, ["invested"] = invested, ["calibration"] = calibration, ["legacy_calibration"] = legacyCalibration,
                ["set_id"] = setId, ["perfected_perk"] = perfectedPerk, ["perk"] = perk,
                ["rerolls"] = rerolls, ["reroll_options"] = new List<object>(rerollOptions),
                ["health"] = health, ["power"] = power, ["armor"] = armor, ["haste"] = haste,
                ["at"] = new List<object> { at.x, at.y }, ["attributes"] = attrs
            };
        }

        /// <summary>
        /// Null when the data is not an item: no uid, or a kind the catalog does not know. Slot and
        /// footprint come from the kind.
        /// </summary>
        public static Item FromData(object data)
        {
            var d = data as Dictionary<string, object>;
            if (d == null || J.S(d, "uid").Length == 0 || !ItemCatalog.Types.TryGetValue(J.S(d, "kind"), out var type)) return null;
            var item = new Item {
                uid = J.S(d, "uid"), kind = J.S(d, "kind"), name = J.S(d, "name", type.name), slot = type.slot, w = type.w, h = type.h,
                rarity = Mathf.Clamp(J.I(d, "rarity"), 0, 5), itemLevel = J.I(d, "item_level", 1), tier = J.I(d, "tier"),
                invested = J.I(d, "invested"), calibration = J.I(d, "calibration"), legacyCalibration = J.I(d, "legacy_calibration"),
                setId = J.S(d, "set_id"), perfectedPerk = J.S(d, "perfected_perk"), perk = J.S(d, "perk"),
                rerolls = J.I(d, "rerolls"), rerollOptions = J.Strings(J.Get(d, "reroll_options")),
                health = J.I(d, "health"), power = J.F(d, "power"), armor = J.F(d, "armor"), haste = J.F(d, "haste")
            };
            var cell = J.Arr(d, "at");
            if (cell.Count >= 2) item.at = new Vector2Int(J.I(cell[0]), J.I(cell[1]));
            // Only the four hero attributes are kept; the hero sums them by these keys.
            foreach (var pair in J.Obj(d, "attributes"))
                if (Array.IndexOf(GameData.AttributeKeys, pair.Key) >= 0) item.attributes[pair.Key] = J.I(pair.Value);
            return item;
        }
    }

    /// <summary>A class perk as one item grants it; value is the rank (1 or 2).</summary>
    public class Perk
    {
        public string id, name;
        public int value;
        public string[] lines;
    }
}
