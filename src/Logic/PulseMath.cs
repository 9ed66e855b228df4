using System;

namespace BubbleGauge.Logic
{
    /// <summary>Dim: the gauges briefly fade and return. Flash: they briefly flash white.</summary>
    public enum PulseStyle
    {
        Dim,
        Flash
    }

    /// <summary>One frame of the barrier ending.</summary>
    public readonly struct EndFrame
    {
        /// <summary>Pulse strength, from 0 (none) to 1.</summary>
        public readonly float Pulse;

        /// <summary>Overall opacity, 0..1.</summary>
        public readonly float Alpha;

        /// <summary>True once the gauges are faded out entirely.</summary>
        public readonly bool Done;

        public EndFrame(float pulse, float alpha, bool done)
        {
            Pulse = pulse;
            Alpha = alpha;
            Done = done;
        }
    }

    /// <summary>
    /// The pulses, as pure functions of time.
    /// </summary>
    public static class PulseMath
    {
        /// <summary>0 at a pulse's edges, 1 at its middle, as a cosine so there is no sudden motion.</summary>
        public static float Intensity(float phase)
        {
            // Phase 0 and phase 1 give 0, and phase 0.5 gives 1.
            return (1f - (float)Math.Cos(2 * Math.PI * phase)) * 0.5f;
        }

        /// <summary>The tube's warning blink, from 0 to 1 at the set number of pulses per second.</summary>
        public static float Blink(float time, float pulsesPerSecond)
        {
            // Only the fractional part of time times rate is used. Example: 0.3 s at 2 per second
            // is phase 0.6, about 0.9.
            return Intensity((float)(time * pulsesPerSecond - Math.Floor(time * pulsesPerSecond)));
        }

        /// <summary>
        /// Where the gauges are when the barrier has just ended: a number of pulses, then a fade.
        /// fadeSeconds <= 0 ends right after the pulses.
        /// </summary>
        public static EndFrame End(float elapsed, int pulses, float pulseSeconds, float fadeSeconds)
        {
            // A negative pulse count is treated as zero.
            float pulseEnd = Math.Max(0, pulses) * pulseSeconds;
            if (elapsed < pulseEnd)
            {
                float p = elapsed / pulseSeconds;
                // Each pulse restarts at phase 0, so the pulses run back to back.
                return new EndFrame(Intensity(p - (float)Math.Floor(p)), 1f, false);
            }
            float f = fadeSeconds <= 0f ? 1f : (elapsed - pulseEnd) / fadeSeconds;
            // Example with 0 pulses and a 0.4 s fade: at 0.1 s the alpha is 0.75.
            return f < 1f ? new EndFrame(0f, 1f - f, false) : new EndFrame(0f, 0f, true);
        }
    }
}
