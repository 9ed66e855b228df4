/*
 * Plays each job end to end. A World loads the plugin into the host game, and Run feeds it
 * commands in order: "cast <HP> <seconds>", "hit <damage>", "wait <seconds>", "set <section> <key>
 * <value>" and "message <text>". Read returns the asked fields of one gauge joined by spaces, with
 * "-" for text not shown and two decimals for fills and alphas. Number gives one field as a float
 * for range checks, and Output holds the log.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BubbleGauge.Tests
{
    // One test a job of ../shared/JOBS.md, played through the host's game.
    public class JobTests
    {
        [Fact]
        public void Load_BindsEverySettingToTheFile_LogsAndPatchesUntilDestroyed()
        {
            using var w = new World();
            Assert.Contains("[Info   :BubbleGauge] BubbleGauge 1.0.1 loaded", w.Output);
            string file = File.ReadAllText(w.ConfigPath);
            // Only setting lines match a word at a line start followed by " = ". Lines starting
            // with # and headers such as [Layout] never do, so 25 is the number of settings.
            Assert.Equal(25, Regex.Matches(file, "^\\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("[Layout]", file);
            // The text must match exactly, line ends included: OffsetY defaults to 0 and accepts
            // -500 to 500.
            Assert.Contains("## Nudge the gauges down (-) or up (+), in HUD units.\n# Default value: 0\n"
                + "# Acceptable value range: From -500 to 500\nOffsetY = 0\n", file);
            Assert.Contains("# Default value: Dim\n# Acceptable values: Dim, Flash\nPulseStyle = Dim\n", file);
            Assert.True(Harmony.HasAnyPatches(Plugin.PluginGUID));
            // The patches must exist while the plugin is loaded and be gone once the game is
            // disposed.
            w.Game.Dispose();
            Assert.False(Harmony.HasAnyPatches(Plugin.PluginGUID));
        }

        [Fact]
        public void BubbleBar_ShowsHpLeft_GrowsEasesAndCaps_OrStaysFixed()
        {
            using var w = new World();
            // 149.6 HP left shows as 150, and fill 149.6/300 = 0.4987 prints as 0.50. Height 114
            // means 38 units per 100 HP, and 5 ticks are one every 50 HP below 300.
            w.Run("cast 300 60", "wait 1", "hit 150.4", "wait 0.1");
            Assert.Equal("114 0.50 150 5", w.Read("BubbleBar", "h", "fill", "number", "ticks"));
            // Ticks sit strictly below the maximum, so 300 HP gets ticks at 100 and 200 only.
            w.Run("set Layout HpPerTick 100", "wait 0.1");
            Assert.Equal("2", w.Read("BubbleBar", "ticks"));
            // 5000 HP at 38 per 100 would need a height of 1900. The bar eases toward it instead
            // (114 to 264 in half a second) and stops at a cap of 956.
            w.Run("cast 5000 60", "wait 0.5");
            Assert.Equal("264", w.Read("BubbleBar", "h"));
            w.Run("wait 3");
            Assert.Equal("956", w.Read("BubbleBar", "h"));
            // Fixed keeps the height at 150 whatever the HP. 24 ticks for 5000 HP means a step
            // near 200, coarser than the 100 set.
            w.Run("set Layout BarSize Fixed", "wait 3");
            Assert.Equal("150 24", w.Read("BubbleBar", "h", "ticks"));
            w.Run("set Display ShowHpNumbers false", "wait 0.1");
            Assert.Equal("-", w.Read("BubbleBar", "number"));
        }

        [Fact]
        public void MercuryTube_ShowsTimeLeft()
        {
            using var w = new World();
            // 122.9 s left rounds up to 123 and is written as m:ss (2:03) from 100 s on. The 12
            // ticks are the 10 s marks from 10 to 120.
            w.Run("cast 300 123", "wait 0.1");
            Assert.Equal("150 2:03 12", w.Read("MercuryTube", "h", "number", "ticks"));
            // 14.5 s left shows as 15s, and fill 14.5/123 = 0.118 prints as 0.12.
            w.Run("wait 108.4");
            Assert.Equal("0.12 15s", w.Read("MercuryTube", "fill", "number"));
            w.Run("set Display ShowTimeNumber false", "wait 0.1");
            Assert.Equal("-", w.Read("MercuryTube", "number"));
        }

        [Fact]
        public void Layout_RightOfHealthBar_AboveGuardianPowerAndName_MovedAndSizedBySettings()
        {
            using var w = new World();
            // The tube sits 4 units right of the 32-wide bar: 76 + 32 + 4 = 112.
            w.Run("cast 300 60", "wait 0.1");
            Assert.Equal("76 100 32", w.Read("BubbleBar", "x", "y", "w"));
            Assert.Equal("112 100", w.Read("MercuryTube", "x", "y"));
            // With the name raised to y 70, the gauges rise to stay above it. After OffsetY -5
            // they sit at 121, so the name alone puts them at 126.
            Hud.instance.m_gpName.rectTransform.anchoredPosition = new Vector2(0f, 70f);
            w.Run("set Layout OffsetX 10", "set Layout OffsetY -5", "set Layout Scale 1.5", "wait 0.1");
            // Offsets are not scaled (76 + 10 = 86), but sizes and the gap are: 32 × 1.5 = 48, 114
            // × 1.5 = 171, 150 × 1.5 = 225, and 86 + 48 + 6 = 140.
            Assert.Equal("86 121 48 171", w.Read("BubbleBar", "x", "y", "w", "h"));
            Assert.Equal("140 121 48 225", w.Read("MercuryTube", "x", "y", "w", "h"));
        }

        [Fact]
        public void Look_HexColoursWithOrWithoutHash_FallBack_AndLiquidAnimation()
        {
            using var w = new World();
            // Hex is read with or without #, short forms included, and reads back a shade darker:
            // 0xFF becomes 0xF7.
            w.Run("set Display BubbleColor 00ff00", "set Display MercuryColor #F00", "cast 300 60", "wait 0.1");
            Assert.Equal("#00F700", w.Read("BubbleBar", "colour"));
            Assert.Equal("#F70000", w.Read("MercuryTube", "colour"));
            string swirl = w.Read("BubbleBar", "swirl");
            // An unreadable colour falls back to the default colour instead of failing.
            w.Run("set Display BubbleColor not-a-colour", "wait 0.5");
            Assert.Equal("#F7BA46", w.Read("BubbleBar", "colour"));
            Assert.NotEqual(swirl, w.Read("BubbleBar", "swirl"));
            w.Run("set Display LiquidAnimation false", "wait 0.1");
            swirl = w.Read("BubbleBar", "swirl");
            w.Run("wait 0.5");
            Assert.Equal(swirl, w.Read("BubbleBar", "swirl"));
        }

        [Fact]
        public void RunningOutPulse_FromWarnSeconds_AtBlinkSpeed_DimOrFlash()
        {
            using var w = new World();
            // With a 5 s window, a 10 s barrier at 4.9 s has 5.1 s left, so there is no flash yet.
            w.Run("set Pulse PulseStyle Flash", "cast 300 10", "wait 4.9");
            Assert.Equal("0.00", w.Read("MercuryTube", "flash"));
            // Peak a quarter second into the warning at 2 pulses a second, trough at half a second.
            w.Run("wait 0.4");
            Assert.InRange(w.Number("MercuryTube", "flash"), 0.65f, 0.7f);
            // Only the tube pulses, because the bubble is still at full HP.
            Assert.Equal("0.00 1.00", w.Read("BubbleBar", "flash", "alpha"));
            w.Run("wait 0.25");
            Assert.InRange(w.Number("MercuryTube", "flash"), 0f, 0.05f);
            // Dim pulses the alpha instead of the flash. About 0.78 s into the warning, near a
            // peak, alpha is close to 0.4.
            w.Run("set Pulse PulseStyle Dim", "wait 0.23");
            Assert.Equal("0.00", w.Read("MercuryTube", "flash"));
            Assert.InRange(w.Number("MercuryTube", "alpha"), 0.35f, 0.45f);
            // A 0 s window turns the warning off, so alpha goes back to 1 even though about 4 s
            // remain.
            w.Run("set Pulse WarnSeconds 0", "wait 0.1");
            Assert.Equal("1.00", w.Read("MercuryTube", "alpha"));
        }

        [Fact]
        public void Ending_KeepsFinalReading_PulsesFadesAndHides_UnlessRecast()
        {
            using var w = new World();
            // The broken barrier keeps its last reading, clamped to 0 HP and fill 0, and pulses
            // instead of vanishing.
            w.Run("cast 300 60", "wait 1", "hit 400", "wait 0.1");
            Assert.Equal("0 0.00", w.Read("BubbleBar", "number", "fill"));
            Assert.InRange(w.Number("BubbleBar", "alpha"), 0.5f, 0.95f);
            w.Run("cast 300 60", "wait 0.1");
            Assert.Equal("300 1.00", w.Read("BubbleBar", "number", "alpha"));
            // After running out the tube reads 0s, fades over the next second and is then hidden.
            w.Run("wait 60.1");
            Assert.Equal("0s 0.00", w.Read("MercuryTube", "number", "fill"));
            w.Run("wait 0.5");
            Assert.InRange(w.Number("MercuryTube", "alpha"), 0.5f, 0.8f);
            w.Run("wait 0.4");
            Assert.Equal("gauges hidden", w.Game.Show());
        }

        [Fact]
        public void Messages_OnceAndEveryTick_CentreWaitsForTheGame_OrTopLeft()
        {
            using var w = new World();
            // The 10 s warning falls due at 20 s, while the game's own centre message is up, so it
            // waits. It is absent at 21 s and shown by 23 s.
            w.Run("set Messages TimeWarning Once", "set Messages MessageSize 60", "set Messages MessageColor ff0000",
                "cast 300 30", "wait 19.5", "message The forest is moving", "wait 1.5");
            Assert.DoesNotContain("seconds left", w.Output);
            w.Run("wait 2");
            Assert.Equal("<size=60%><color=#ff0000>Barrier: 10 seconds left</color></size>",
                MessageHud.instance.m_messageCenterText.text);
            // Top-left messages carry no size or colour tags and are logged as well. 120 damage
            // gives a single message.
            w.Run("set Messages MessagePosition TopLeft", "set Messages HpWarning EveryTick", "hit 120", "wait 0.1");
            Assert.Equal(new[] { "Barrier: 180 HP left" }, MessageHud.instance.m_topLeftMessages);
            Assert.Contains("[TopLeft] Barrier: 180 HP left", w.Output);
        }

        [Fact]
        public void RefillOnRecast_RestoresOwnBarrierOnly_WhenOn()
        {
            using var w = new World();
            // Without RefillOnRecast a recast keeps the damage taken: 300 − 100 = 200.
            w.Run("cast 300 60", "hit 100", "wait 0.1", "cast 300 60", "wait 0.1");
            Assert.Equal("200", w.Read("BubbleBar", "number"));
            w.Run("set General RefillOnRecast true", "cast 400 60", "wait 0.1");
            Assert.Equal("400", w.Read("BubbleBar", "number"));
            // Another player's recast keeps its damage, because refilling touches only the local
            // player's barrier.
            var other = new GameObject("Other").AddComponent<Player>();
            var shield = new SE_Shield { m_ttl = 60f, m_absorbDamage = 300f };
            other.GetSEMan().AddStatusEffect(shield, true, 1, 0f);
            shield.m_damage = 100f;
            other.GetSEMan().AddStatusEffect(new SE_Shield { m_ttl = 60f }, true, 1, 0f);
            Assert.Equal(100f, shield.m_damage);
        }

        [Fact]
        public void MasterSwitch_OffHidesAndSilences_OnShowsWithoutStaleEnding()
        {
            using var w = new World();
            // While off, a 5 s barrier that would warn, take damage and be recast shows nothing.
            // Its recast does not refill either: 300 − 100 = 200 left.
            w.Run("set General Enabled false", "set General RefillOnRecast true", "set Messages TimeWarning Once",
                "cast 300 5", "hit 100", "wait 0.1", "cast 300 5", "wait 0.1");
            Assert.Equal("gauges hidden", w.Game.Show());
            SE_Shield shield = Player.m_localPlayer.GetSEMan().GetStatusEffects().OfType<SE_Shield>().Single();
            Assert.Equal(200f, shield.m_totalAbsorbDamage - shield.m_damage);
            // Turning the plugin on after the barrier broke must not replay its ending or any
            // message.
            w.Run("hit 400", "wait 0.2", "set General Enabled true", "wait 0.1");
            Assert.Equal("gauges hidden", w.Game.Show());
            Assert.DoesNotContain("Barrier:", w.Output);
            w.Run("cast 300 60", "wait 0.1");
            Assert.Equal("300 1.00", w.Read("BubbleBar", "number", "alpha"));
        }

        [Fact]
        public void DebugLog_WritesEventsTicksAndHudLayout_OnlyWhenOn()
        {
            using (var quiet = new World())
            {
                quiet.Run("cast 300 60", "wait 2");
                Assert.DoesNotContain("tick", quiet.Output);
            }
            // HUD layout lines appear before any command runs, so logging set in the starting
            // config is on from load.
            using var w = new World("[General]\nDebugLogging = true\n");
            Assert.Contains("HUD healthBarRoot: active=True parent='HealthPanel'", w.Output);
            Assert.Contains("HUD gpName:", w.Output);
            // The recast at 3 s has 400 HP. 7 s later 3 s remain, past the 5 s warning, and then
            // 500 damage exceeds the max of 400.
            w.Run("cast 300 10", "wait 3", "cast 400 10", "wait 7", "hit 500", "wait 0.1");
            foreach (string line in new[] { "START  hp 300/300", "RECAST  hp 400/400", "MAX CHANGED  300 -> 400",
                "WARNING  5s left", "END Broken  absorbed=500 max=400" })
            {
                Assert.Contains(line, w.Output);
            }
            // About 10.1 s pass in all, so one tick line a second gives 10 or 11.
            Assert.InRange(Regex.Matches(w.Output, "\\] tick  ").Count, 10, 11);
        }

        [Fact]
        public void LiveSettings_TakeEffectWhileRunning_ClampedAndSaved()
        {
            using var w = new World();
            // Scale 5 is limited to 2 and saved as 2. That gives width 32 × 2 = 64 and height 300
            // × 100/100 × 2 = 600.
            w.Run("cast 300 60", "wait 0.1", "set Layout BubbleBarHeightPer100Hp 100", "set Layout Scale 5", "wait 1");
            Assert.Equal("64 600", w.Read("BubbleBar", "w", "h"));
            string file = File.ReadAllText(w.ConfigPath);
            Assert.Contains("BubbleBarHeightPer100Hp = 100\n", file);
            Assert.Contains("Scale = 2\n", file);
        }
    }
}
