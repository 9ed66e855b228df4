/*
 * Checks the engine-free rules directly. Readings built by Reading are fed in order to
 * BarrierTracker and WarningAnnouncer, and the events and messages they raise are collected into
 * lists. GaugeMath, PulseMath and TimeText are checked as plain functions with worked values. A
 * reading holds an identity, whether the barrier is active, its Max, the damage absorbed, the
 * seconds elapsed and a duration that defaults to 60.
 */
using System.Collections.Generic;
using BubbleGauge.Logic;
using Xunit;

namespace BubbleGauge.Tests
{
    // The engine-free rules the jobs rest on, as their comments state them.
    public class LogicTests
    {
        /// <summary>
        /// Two distinct objects give readings two barrier identities; nothing else about them is
        /// used.
        /// </summary>
        private static readonly object ShieldA = new object();
        private static readonly object ShieldB = new object();

        private static BarrierReading Reading(object id, bool active, float max, float absorbed, float elapsed, float duration = 60f) =>
            new BarrierReading(id, active, max, absorbed, elapsed, duration);

        [Fact]
        public void BarrierTracker_TurnsReadingsIntoEvents()
        {
            var tracker = new BarrierTracker(5f);
            var events = new List<string>();
            tracker.Started += r => events.Add("start " + r.Max);
            tracker.Recast += r => events.Add("recast");
            tracker.MaxChanged += (from, to) => events.Add($"max {from}->{to}");
            tracker.WarningStarted += () => events.Add("warn");
            tracker.Ended += (kind, r) => events.Add("end " + kind);

            tracker.Update(Reading(ShieldA, false, 300f, 0f, 0f));
            tracker.Update(Reading(ShieldA, true, 300f, 0f, 12f));
            // Elapsed stepping back a little, from 12 to 11.8, is not a recast. Dropping to 0.1
            // with Max 400 is, and raises Recast before MaxChanged.
            tracker.Update(Reading(ShieldA, true, 300f, 0f, 11.8f));
            tracker.Update(Reading(ShieldA, true, 400f, 0f, 0.1f));
            // 5 s left inside the 5 s window passed to the tracker warns, so the bound is
            // inclusive.
            tracker.Update(Reading(ShieldA, true, 400f, 0f, 55f));
            // An inactive reading of another barrier does not end the tracked one.
            tracker.Update(Reading(ShieldB, false, 400f, 0f, 55f));
            // Absorbed 400 only equals Max 400, so the end is RanOut, not Broken. The repeated
            // inactive reading raises no second Ended.
            tracker.Update(Reading(ShieldA, false, 400f, 400f, 56f));
            tracker.Update(Reading(ShieldA, false, 400f, 500f, 56f));
            Assert.Equal(new[] { "start 300", "recast", "max 300->400", "warn", "end RanOut" }, events);
            Assert.False(tracker.IsActive);

            // A barrier cast inside the window warns at once; damage past Max is a break; a new
            // barrier closes the old one.
            events.Clear();
            tracker.Update(Reading(ShieldA, true, 300f, 0f, 58f));
            tracker.Update(Reading(ShieldA, true, 300f, 301f, 58.1f));
            tracker.Update(Reading(ShieldB, true, 300f, 0f, 0f));
            Assert.Equal(new[] { "start 300", "warn", "end Broken", "start 300" }, events);
            Assert.Equal(60f, tracker.Current.TimeLeft);
        }

        [Fact]
        public void GaugeMath_TicksHeightsAndFills()
        {
            // TickStep picks the smallest step whose spacing reaches 12. 25 × 0.38 = 9.5 is too
            // short and 50 × 0.38 = 19 fits; at 0.5, 25 × 0.5 = 12.5 already fits.
            Assert.Equal(50f, GaugeMath.TickStep(new[] { 10f, 25f, 50f }, 0.38f, 12f));
            Assert.Equal(25f, GaugeMath.TickStep(new[] { 10f, 25f, 50f }, 0.5f, 12f));
            // Ticks count the multiples of the step strictly below the max: 50 to 650 is 13, and
            // 50 to 700 is 14.
            Assert.Equal(13, GaugeMath.TickCount(700f, 50f));
            Assert.Equal(14, GaugeMath.TickCount(720f, 50f));
            Assert.Equal(0, GaugeMath.TickCount(0f, 50f));
            // Fixed gives the fixed height. Grow gives 350 × 38/100 = 133, while 50 × 0.38 = 19 is
            // raised to the floor of 40.
            Assert.Equal(150f, GaugeMath.BubbleBarHeight(BarSize.Fixed, 350f, 38f, 150f, 40f));
            Assert.Equal(133f, GaugeMath.BubbleBarHeight(BarSize.Grow, 350f, 38f, 150f, 40f), 3);
            Assert.Equal(40f, GaugeMath.BubbleBarHeight(BarSize.Grow, 50f, 38f, 150f, 40f));
            // Approach moves at most the step and lands on the target once it is within reach.
            Assert.Equal(110f, GaugeMath.Approach(100f, 200f, 10f));
            Assert.Equal(90f, GaugeMath.Approach(100f, 0f, 10f));
            Assert.Equal(105f, GaugeMath.Approach(100f, 105f, 10f));
            Assert.Equal(0.5f, GaugeMath.Fill(150f, 300f));
            Assert.Equal(1f, GaugeMath.Fill(400f, 300f));
            Assert.Equal(0f, GaugeMath.Fill(10f, 0f));
            Assert.Equal(0f, GaugeMath.Remaining(300f, 350f));
            // A count of -1 counts as none, giving 700; each of the 3 adds 30, giving 790.
            Assert.Equal(790f, GaugeMath.ReferenceMax(100f, 6f, 30f, 3));
            Assert.Equal(700f, GaugeMath.ReferenceMax(100f, 6f, 30f, -1));
            Assert.True(GaugeMath.IsWarning(5f, 5f));
            Assert.False(GaugeMath.IsWarning(0f, 0f));
        }

        [Fact]
        public void PulseMath_BlinksThenEndsWithPulsesAndFade()
        {
            // At 2 blinks a second a cycle lasts 0.5 s, so the value is near its peak (0.9) at 0.3
            // s and back to 0 at 0.5 s.
            Assert.Equal(0.9f, PulseMath.Blink(0.3f, 2f), 2);
            Assert.Equal(0f, PulseMath.Blink(0.5f, 2f), 3);
            // End takes the time since the end, the pulse count, the pulse length and the fade
            // length. 0.375 s is mid second pulse, at full alpha. With no pulses the fade starts
            // at once: 1 − 0.1/0.4 = 0.75. It is done past 2 × 0.25 + 0.4 = 0.9 s, or at 0.5 s
            // with no fade, and a negative count acts as 0.
            EndFrame pulse = PulseMath.End(0.375f, 2, 0.25f, 0.4f);
            Assert.Equal(1f, pulse.Pulse, 3);
            Assert.Equal(1f, pulse.Alpha);
            EndFrame fade = PulseMath.End(0.1f, 0, 0.25f, 0.4f);
            Assert.Equal(0.75f, fade.Alpha, 3);
            Assert.False(fade.Done);
            Assert.True(PulseMath.End(0.95f, 2, 0.25f, 0.4f).Done);
            Assert.True(PulseMath.End(0.5f, 2, 0.25f, 0f).Done);
            Assert.Equal(0.75f, PulseMath.End(0.1f, -3, 0.25f, 0.4f).Alpha, 3);
        }

        [Fact]
        public void TimeText_FormatSpokenAndStack()
        {
            // Format rounds up to whole seconds (14.2 gives 15s), stops at 0s below zero, and
            // writes m:ss from 100 s on (100 gives 1:40).
            Assert.Equal("15s", TimeText.Format(14.2f));
            Assert.Equal("0s", TimeText.Format(-1f));
            Assert.Equal("99s", TimeText.Format(99f));
            Assert.Equal("1:40", TimeText.Format(100f));
            Assert.Equal("2:03", TimeText.Format(123f));
            // Spoken uses minutes only for whole minutes, so 90 stays in seconds and 125 becomes
            // 2:05.
            Assert.Equal("1 second", TimeText.Spoken(1));
            Assert.Equal("90 seconds", TimeText.Spoken(90));
            Assert.Equal("1 minute", TimeText.Spoken(60));
            Assert.Equal("2 minutes", TimeText.Spoken(120));
            Assert.Equal("2:05", TimeText.Spoken(125));
            // Stack puts each character on its own line, and null gives an empty string.
            Assert.Equal("1\n4\ns", TimeText.Stack("14s"));
            Assert.Equal("", TimeText.Stack(null));
        }

        [Fact]
        public void WarningAnnouncer_TimeOnceAndEveryTick()
        {
            var announcer = new WarningAnnouncer { TimeMode = WarningMode.Once, TimeWarningSeconds = 10f };
            var shown = new List<string>();
            announcer.Announce += shown.Add;
            // Once with a 10 s threshold: 11 s left says nothing, exactly 10 s announces, and 5 s
            // stays silent. Reset re-arms it, and a barrier already inside the threshold announces
            // its current 1 s.
            foreach (float e in new[] { 49f, 50f, 55f })
            {
                announcer.Update(e, Reading(ShieldA, true, 300f, 0f, e), 50f, 10f, true);
            }
            announcer.Reset();
            announcer.Update(56f, Reading(ShieldA, true, 300f, 0f, 59f), 50f, 10f, true);
            Assert.Equal(new[] { "Barrier: 10 seconds left", "Barrier: 1 second left" }, shown);

            shown.Clear();
            announcer.TimeMode = WarningMode.EveryTick;
            announcer.Reset();
            // EveryTick announces each 10 s mark crossed between updates. The first reading (25 s
            // left) only sets the start, 20.5 to 20 crosses 20, and 19 to 9.5 crosses 10,
            // announced as 10. Reaching 0 says nothing.
            foreach (float e in new[] { 35f, 39.5f, 40f, 41f, 50.5f, 60f })
            {
                announcer.Update(e, Reading(ShieldA, true, 300f, 0f, e), 50f, 10f, true);
            }
            Assert.Equal(new[] { "Barrier: 20 seconds left", "Barrier: 10 seconds left" }, shown);
        }

        [Fact]
        public void WarningAnnouncer_HpOnceAndEveryTick()
        {
            var announcer = new WarningAnnouncer { HpMode = WarningMode.Once, HpWarningPercent = 25f };
            var shown = new List<string>();
            announcer.Announce += shown.Add;
            // 25% of 300 is 75 HP. 75.5 left is still above it, 74.5 crosses it and shows as 75,
            // and Once never repeats.
            foreach (float absorbed in new[] { 200f, 224.5f, 225.5f, 290f })
            {
                announcer.Update(0f, Reading(ShieldA, true, 300f, absorbed, 1f), 50f, 10f, true);
            }
            announcer.HpMode = WarningMode.EveryTick;
            announcer.Reset();
            // One message goes out per update that crosses a multiple of 50, naming the HP left.
            // 260 crosses none, 260 to 140 crosses three yet says 140 once, 140 to 60 crosses 100,
            // and 55 crosses none.
            foreach (float absorbed in new[] { 0f, 40f, 160f, 240f, 245f })
            {
                announcer.Update(0f, Reading(ShieldA, true, 300f, absorbed, 1f), 50f, 10f, true);
            }
            Assert.Equal(new[] { "Barrier: 75 HP left", "Barrier: 140 HP left", "Barrier: 60 HP left" }, shown);
        }

        [Fact]
        public void WarningAnnouncer_WaitsForTheScreen_DropsStaleOrCleared()
        {
            var announcer = new WarningAnnouncer { HpMode = WarningMode.EveryTick };
            var shown = new List<string>();
            announcer.Announce += shown.Add;
            void Hp(float time, float absorbed, bool canShow) =>
                announcer.Update(time, Reading(ShieldA, true, 300f, absorbed, 1f), 50f, 10f, canShow);

            // A message due while canShow is false waits. Only the newest, 190 queued at 2, shows
            // at 4.9. 140, queued at 5, is dropped as stale by 8.1, so the limit lies between 2.9
            // and 3.1 s. Clear drops the queued 90, and Reset drops the queued 40 and starts again
            // from the current reading.
            Hp(0f, 0f, false);
            Hp(1f, 60f, false);
            Hp(2f, 110f, false);
            Hp(4.9f, 110f, true);
            Hp(5f, 160f, false);
            Hp(8.1f, 160f, true);
            Hp(9f, 210f, false);
            announcer.Clear();
            Hp(9.5f, 210f, true);
            Hp(10f, 260f, false);
            announcer.Reset();
            Hp(10.5f, 260f, true);
            Assert.Equal(new[] { "Barrier: 190 HP left" }, shown);
        }
    }
}
