using System;

namespace BubbleGauge.Logic
{
    /// <summary>Grow: the Bubble Bar's height follows the barrier's HP. Fixed: always full height.</summary>
    public enum BarSize
    {
        Grow,
        Fixed
    }

    /// <summary>
    /// Pure measurements, kept apart from the game.
    /// Everything here is a function of numbers - no Unity, no Valheim.
    /// </summary>
    public static class GaugeMath
    {
        /// <summary>
        /// The smallest tick step, in units of the gauge's own value, that the gauge represents at
        /// no less than minGap units of height; the largest step if none does.
        /// </summary>
        public static float TickStep(float[] steps, float unitsPerValue, float minGap)
        {
            // steps must be non-empty and ascending for the first match to be the smallest.
            // Example: steps 10, 25, 50 at 0.38 units per value with minGap 12 give 3.8 and 9.5,
            // both short, so the answer is 50 (19 units).
            for (int i = 0; i < steps.Length; i++)
            {
                if (steps[i] * unitsPerValue >= minGap)
                {
                    return steps[i];
                }
            }
            return steps[steps.Length - 1];
        }

        /// <summary>Tick marks strictly inside the gauge - the empty end gets the container.</summary>
        public static int TickCount(float max, float step)
        {
            if (max <= 0f || step <= 0f)
            {
                return 0;
            }
            // The small epsilon keeps an exact multiple from adding a tick at the full end.
            // Example: 700 / 50 gives 13 ticks, 720 / 50 gives 14.
            int total = (int)Math.Ceiling(max / step - 0.0001f) - 1;
            return Math.Max(0, total);
        }

        /// <summary>
        /// Bubble Bar height: full height always, or growing with the barrier's HP. A cap of
        /// whatever is provided is the caller's business - this only supplies the minimum.
        /// </summary>
        public static float BubbleBarHeight(BarSize mode, float max, float heightPer100Hp, float fullHeight, float minHeight)
        {
            if (mode == BarSize.Fixed)
            {
                return fullHeight;
            }
            // Example: 350 HP at 38 per 100 HP is 133 units.
            return Math.Max(minHeight, max * heightPer100Hp / 100f);
        }

        /// <summary>
        /// Moves current toward target by at most maxDelta, landing exactly on target.
        /// </summary>
        public static float Approach(float current, float target, float maxDelta)
        {
            // maxDelta must not be negative.
            if (Math.Abs(target - current) <= maxDelta)
            {
                return target;
            }
            return current + Math.Sign(target - current) * maxDelta;
        }

        public static float Remaining(float max, float absorbed)
        {
            return Math.Max(0f, max - absorbed);
        }

        /// <summary>Fill fraction, clamped. A zero max reads as empty.</summary>
        public static float Fill(float value, float max)
        {
            if (max <= 0f)
            {
                return 0f;
            }
            return Clamp01(value / max);
        }

        /// <summary>
        /// A shield's absorb at Blood Magic skill 100: base + perSkillLevel * 100, plus
        /// perWorldLevel * worldLevel while the world level is positive.
        /// </summary>
        public static float ReferenceMax(float baseAbsorb, float perSkillLevel, float perWorldLevel, int worldLevel)
        {
            float max = baseAbsorb + perSkillLevel * 100f;
            // A world level of zero or below adds nothing.
            if (worldLevel > 0)
            {
                max += perWorldLevel * worldLevel;
            }
            return max;
        }

        /// <summary>True while the time left is within the warning window; a zero window never warns.</summary>
        public static bool IsWarning(float timeLeft, float warnSeconds)
        {
            return warnSeconds > 0f && timeLeft <= warnSeconds;
        }

        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }
    }
}
