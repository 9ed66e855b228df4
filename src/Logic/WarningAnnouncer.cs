using System;

namespace BubbleGauge.Logic
{
    /// <summary>Off: no message. Once: at the set threshold. EveryTick: at each tick mark of the gauge.</summary>
    public enum WarningMode
    {
        Off,
        Once,
        EveryTick
    }

    /// <summary>Center: the game's centre text. TopLeft: the game's top-left messages.</summary>
    public enum MessagePosition
    {
        Center,
        TopLeft
    }

    /// <summary>
    /// Decides when the time and HP warnings are due, and holds one back while the screen cannot
    /// show it. Engine-free: the caller passes the time and says whether a message may be shown.
    /// </summary>
    public sealed class WarningAnnouncer
    {
        // A warning kept back longer than this is dropped: its number would be out of date.
        private const float MaxWaitSeconds = 3f;

        private readonly Watch _time = new Watch();
        private readonly Watch _hp = new Watch();
        private string _waiting;
        private float _waitingSince;

        /// <summary>Raised with a warning's text when it may be shown.</summary>
        public event Action<string> Announce;

        public WarningMode HpMode { get; set; }
        public WarningMode TimeMode { get; set; }
        public float HpWarningPercent { get; set; }
        public float TimeWarningSeconds { get; set; }

        /// <summary>A new barrier or a recast: every warning is armed again and nothing waits.</summary>
        public void Reset()
        {
            _time.Rearm();
            _hp.Rearm();
            _waiting = null;
        }

        /// <summary>The barrier ended or the gauges are off: a waiting warning is dropped.</summary>
        public void Clear()
        {
            _waiting = null;
        }

        public void Update(float time, BarrierReading reading, float hpTickStep, float timeTickStep, bool canShow)
        {
            float timeLeft = reading.TimeLeft;
            if (_time.Passed(TimeMode, timeLeft, TimeWarningSeconds, timeTickStep))
            {
                Wait(time, $"Barrier: {TimeText.Spoken((int)Math.Ceiling(timeLeft))} left");
            }
            float hp = reading.Remaining;
            if (_hp.Passed(HpMode, hp, reading.Max * HpWarningPercent / 100f, hpTickStep))
            {
                Wait(time, $"Barrier: {(int)Math.Ceiling(hp)} HP left");
            }

            if (_waiting == null)
            {
                return;
            }
            if (time - _waitingSince > MaxWaitSeconds)
            {
                _waiting = null;
            }
            else if (canShow)
            {
                string text = _waiting;
                _waiting = null;
                Announce?.Invoke(text);
            }
        }

        // A new warning replaces one still waiting.
        private void Wait(float time, string text)
        {
            _waiting = text;
            _waitingSince = time;
        }

        /// <summary>One gauge's warning: where its value stood last, and whether Once has fired.</summary>
        private sealed class Watch
        {
            private bool _fired;
            private float? _last;

            public void Rearm()
            {
                _fired = false;
                _last = null;
            }

            public bool Passed(WarningMode mode, float value, float threshold, float step)
            {
                float? last = _last;
                _last = value;
                if (mode == WarningMode.Once)
                {
                    // A barrier that starts inside the window warns at once.
                    if (_fired || value > threshold)
                    {
                        return false;
                    }
                    _fired = true;
                    return true;
                }
                // The first reading after Reset only sets where the value stands.
                if (mode != WarningMode.EveryTick || last == null || step <= 0f)
                {
                    return false;
                }
                // Marks sit at multiples of step; falling to or past one above 0 counts. Example:
                // step 10, from 20.5 (band 3) to 20 (band 2) passes the mark at 20.
                double from = Math.Ceiling(last.Value / step);
                return from >= 2 && Math.Ceiling(value / step) < from;
            }
        }
    }
}
