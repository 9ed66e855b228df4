using System;

namespace BubbleGauge.Logic
{
    /// <summary>How a barrier ended: its time ran out, or damage past its HP broke it.</summary>
    public enum EndKind
    {
        RanOut,
        Broken
    }

    /// <summary>
    /// What is known about the barrier at one moment. Engine-free: the caller fills this in from
    /// the game's status effect.
    /// </summary>
    public readonly struct BarrierReading
    {
        /// <summary>Identity of the status effect instance. Must be a reference type.</summary>
        public readonly object Id;

        /// <summary>The status effect is still running. False on its final frame.</summary>
        public readonly bool Active;

        /// <summary>The barrier's full HP, as the game has it (including Blood Magic).</summary>
        public readonly float Max;

        /// <summary>
        /// Damage taken so far. It can exceed Max, and End reads that as a break.
        /// </summary>
        public readonly float Absorbed;

        /// <summary>Seconds since the cast (or the last recast).</summary>
        public readonly float Elapsed;

        /// <summary>Seconds the cast lasts - the TTL the game computed.</summary>
        public readonly float Duration;

        public BarrierReading(object id, bool active, float max, float absorbed, float elapsed, float duration)
        {
            Id = id;
            Active = active;
            Max = max;
            Absorbed = absorbed;
            Elapsed = elapsed;
            Duration = duration;
        }

        public float Remaining => GaugeMath.Remaining(Max, Absorbed);
        public float TimeLeft => Math.Max(0f, Duration - Elapsed);
    }

    /// <summary>
    /// Turns a stream of readings of the local barrier into discrete events:
    /// Started, Recast (elapsed time jumped back on the same barrier), MaxChanged, Ended, and
    /// WarningStarted (time first fell to the warning window).
    /// </summary>
    public sealed class BarrierTracker
    {
        // Elapsed only grows during one cast, so a reading with a smaller elapsed than the last
        // is a new cast - the margin keeps float noise from looking like one.
        private const float RecastJumpSeconds = 0.5f;

        public event Action<BarrierReading> Started;
        public event Action<BarrierReading> Recast;
        public event Action<float, float> MaxChanged;
        public event Action WarningStarted;
        public event Action<EndKind, BarrierReading> Ended;

        public BarrierTracker(float warnSeconds)
        {
            WarnSeconds = warnSeconds;
        }

        public float WarnSeconds { get; set; }

        public bool IsActive { get; private set; }

        public bool IsWarning { get; private set; }

        /// <summary>The barrier as of the last Update while active; after it ends, its final
        /// reading. Meaningless before any barrier has existed.</summary>
        public BarrierReading Current { get; private set; }

        public void Update(BarrierReading reading)
        {
            // An inactive reading ends only the barrier it belongs to, and only once. Stray ones
            // are ignored.
            if (!reading.Active)
            {
                if (IsActive && reading.Id == Current.Id)
                {
                    End(reading);
                }
                return;
            }

            // Ids are compared by reference, which is why Id must be a reference type.
            if (!IsActive || reading.Id != Current.Id)
            {
                if (IsActive)
                {
                    // A new barrier where the old one never signalled its end: close out the one
                    // it replaced.
                    End(Current);
                }
                Start(reading);
                return;
            }

            BarrierReading previous = Current;
            Current = reading;

            // Example: with last elapsed at 12.0, a new 0.1 is a recast. A new 11.8 lies within
            // the 0.5 s margin and is not.
            if (reading.Elapsed < previous.Elapsed - RecastJumpSeconds)
            {
                Recast?.Invoke(reading);
            }
            // The comparison is exact, so any change to Max fires.
            if (reading.Max != previous.Max)
            {
                MaxChanged?.Invoke(previous.Max, reading.Max);
            }
            UpdateWarning();
        }

        private void Start(BarrierReading reading)
        {
            Current = reading;
            IsActive = true;
            // Cleared before UpdateWarning so a barrier cast inside the window still fires
            // WarningStarted.
            IsWarning = false;
            Started?.Invoke(reading);
            UpdateWarning();
        }

        private void End(BarrierReading final)
        {
            // State is set before Ended fires, so handlers already see the barrier as inactive.
            IsActive = false;
            IsWarning = false;
            Current = final;
            // Damage exactly equal to Max counts as running out, not breaking.
            Ended?.Invoke(final.Absorbed > final.Max ? EndKind.Broken : EndKind.RanOut, final);
        }

        private void UpdateWarning()
        {
            bool warning = GaugeMath.IsWarning(Current.TimeLeft, WarnSeconds);
            if (warning && !IsWarning)
            {
                WarningStarted?.Invoke();
            }
            IsWarning = warning;
        }
    }
}
