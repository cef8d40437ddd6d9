/*
 * Animates a sprite at four frames per second, offset by a phase, and can fade it in over 0.65
 * seconds.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public class ConventionPerson : MonoBehaviour
    {
        public SpriteRenderer body;
        public Sprite[] frames;
        public bool sam;
        public Text caption;
        /// <summary>
        /// Negative disables the fade; setting 0 starts one, which resets itself to -1 once
        /// complete.
        /// </summary>
        public float fadeIn = -1f;
        float age;
        int phase;
        void Update()
        {
            age += Time.deltaTime;
            // A null first frame skips animation.
            if (frames != null && frames.Length > 0 && frames[0] != null)
                body.sprite = frames[(Mathf.FloorToInt(age * 4f) + phase) % frames.Length];
            if (fadeIn >= 0f)
            {
                fadeIn += Time.deltaTime;
                body.color = V.A(body.color, Mathf.Clamp01(fadeIn / 0.65f));
                if (fadeIn >= 0.65f) fadeIn = -1f;
            }
        }

        public void Phase(int value) { phase = value; }
    }
}
