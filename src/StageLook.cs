using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// The colour grade of one stage: ambient light, fog, drifting motes, zone decals and the rim
    /// tint on characters. For returns a fresh copy, so a caller may adjust it for one level.
    /// </summary>
    public class StageLook
    {
        public Color ambient, fog, motes, zoneColor, highlightTint;

        // One row per chapter, in GameData.StageNames order: ambient, fog, motes, zone, highlight.
        static readonly Color[][] Stages =
        {
            new[] { new Color(.62f, .6f, .68f), new Color(.06f, .05f, .09f, .12f), new Color(1f, .8f, .55f), new Color(1f, .82f, .55f), new Color(1f, .75f, .5f) },
            new[] { new Color(.52f, .5f, .66f), new Color(.07f, .04f, .1f, .14f), new Color(.7f, .55f, 1f), new Color(.75f, .6f, 1f), new Color(.8f, .6f, 1f) },
            new[] { new Color(.6f, .5f, .46f), new Color(.1f, .05f, .03f, .16f), new Color(1f, .5f, .25f), new Color(1f, .55f, .35f), new Color(1f, .6f, .4f) },
            new[] { new Color(.55f, .58f, .66f), new Color(.04f, .07f, .1f, .14f), new Color(.5f, .85f, 1f), new Color(.55f, .9f, 1f), new Color(.6f, .85f, 1f) },
            new[] { new Color(.56f, .58f, .5f), new Color(.06f, .07f, .04f, .15f), new Color(.85f, .9f, .5f), new Color(.8f, 1f, .6f), new Color(1f, .85f, .55f) },
            new[] { new Color(.58f, .44f, .4f), new Color(.12f, .03f, .02f, .18f), new Color(1f, .4f, .15f), new Color(1f, .45f, .25f), new Color(1f, .55f, .3f) },
        };

        /// <summary>Stages outside 0..5 take the nearest chapter's look.</summary>
        public static StageLook For(int stage)
        {
            var c = Stages[Mathf.Clamp(stage, 0, Stages.Length - 1)];
            return new StageLook { ambient = c[0], fog = c[1], motes = c[2], zoneColor = c[3], highlightTint = c[4] };
        }
    }
}
