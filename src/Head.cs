/*
 * Declares two enumerations: Act lists player actions, from attacks and skills to four movement
 * directions, and GameMode lists the game's states.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeltaVik
{
    public enum Act
    {
        Attack,
        ForceAttack,
        Skill1,
        Skill2,
        Skill3,
        Skill4,
        Ultimate,
        Dash,
        Interact,
        Inventory,
        Pause,
        Potion,
        LootLabels,
        Confirm,
        Back,
        Core,
        SkillTree,
        MoveUp,
        MoveDown,
        MoveLeft,
        MoveRight
    }

    public enum GameMode
    {
        Menu,
        Select,
        Settings,
        Play,
        Pause,
        Inventory,
        Dead,
        StageCard,
        Complete,
        Skills,
        Story,
        /// <summary>
        /// Title takes Menu's underlying value, so the two compare equal and a switch cannot give
        /// them separate cases.
        /// </summary>
        Title = Menu,
        Boot
    }
}
