/*
 * Plain data records with public fields and no logic of their own: HeroClass holds a playable
 * class's stats, skills, costs, cooldowns and attribute growth, and FoeProfile holds an enemy
 * type's combat numbers, colour defaulting to white.
 */
using UnityEngine;

namespace SeltaVik
{
    public class HeroClass
    {
        public string key, name, role, tag, description, resource, portrait, element;
        public float health, attack, spell, speed, armor, crit, critDamage, rate, regen, onHit, primaryScale;
        public string[] skills, skillCopy;
        public float[] costs, cooldowns;
        public Color accent;
        public int[] baseAttributes, growth;
        public string primaryAttribute;
        public bool usesAttack, melee;
    }

    public class FoeProfile
    {
        public string name, sprite, role;
        public float hp, speed, reach, windup, damage, armor;
        public int xp;
        public bool ranged;
        public Color color = Color.white;
    }
}
