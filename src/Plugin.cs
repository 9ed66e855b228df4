/*
 * Follows the local player's shield status effect every frame, feeds it to a BarrierTracker as
 * readings, and draws the two gauges and on-screen warnings through GaugeView and
 * WarningAnnouncer. Awake binds the settings, subscribes to the tracker's events, and applies the
 * Harmony patches last, since the postfixes read the static config entries. The event handlers set
 * the state that Update reads: _warnStarted for the warning blink, and _ending, _endStarted and
 * _endReading for the end animation. Each Update shows one of three things: the live gauges, the
 * pulse-and-fade of a barrier that just ended, or a hidden view.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BubbleGauge.Logic;
using HarmonyLib;
using UnityEngine;

namespace BubbleGauge
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "valbetix.BubbleGauge";
        public const string PluginName = "BubbleGauge";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Pulse length and fade length for PulseMath.End. With the default 2 EndPulses, the pulses
        /// take 0.5 s and the fade takes 0.4 s, so the gauges are gone 0.9 s after the barrier
        /// ends.
        /// </summary>
        private const float EndPulseSeconds = 0.25f;
        private const float EndFadeSeconds = 0.4f;

        internal static ManualLogSource Log;

        /// <summary>
        /// The Harmony id is the plugin GUID, which is what OnDestroy passes to UnpatchAll.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginGUID);
        /// <summary>
        /// The 5 s window holds only until the first Update, which copies WarnSeconds from the
        /// config before any reading is fed.
        /// </summary>
        private readonly BarrierTracker _tracker = new BarrierTracker(5f);
        private readonly WarningAnnouncer _announcer = new WarningAnnouncer();
        private readonly GaugeSettings _settings = new GaugeSettings();
        /// <summary>
        /// These defaults are used whenever the hex setting fails to parse. Each cache re-parses
        /// only when its setting's text changes.
        /// </summary>
        private readonly ColorSetting _bubbleColorCache = new ColorSetting(Liquid.DefaultBubble);
        private readonly ColorSetting _mercuryColorCache = new ColorSetting(Liquid.DefaultMercury);

        /// <summary>
        /// The shield followed last frame. It is kept so that a shield that vanished can still be
        /// fed one final inactive reading.
        /// </summary>
        private SE_Shield _tracked;
        private GaugeView _view;
        private float _logTimer;

        // The break and the runs-out case are shown for a moment after the barrier is gone.
        // _ending/_endStarted drive that; _endReading is the last reading, for the pulse and the logs.
        private bool _ending;
        private float _endStarted;
        private BarrierReading _endReading;

        // When the current warning began, for its pulse.
        private float _warnStarted;
        /// <summary>
        /// The full rich-text string of the last centre message. CanShowWarning compares the centre
        /// text with it.
        /// </summary>
        private string _lastMessage;

        /// <summary>
        /// Static so the Harmony patches can read these; they are null until BindConfig runs.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> DebugLogging;

        // Layout
        private ConfigEntry<float> _offsetX;
        private ConfigEntry<float> _offsetY;
        private ConfigEntry<float> _scale;
        private ConfigEntry<bool> _showHpNumbers;
        private ConfigEntry<bool> _showTimeNumber;
        private ConfigEntry<string> _bubbleColor;
        private ConfigEntry<string> _mercuryColor;
        private ConfigEntry<BarSize> _barSize;
        private ConfigEntry<float> _heightPer100Hp;
        private ConfigEntry<float> _hpPerTick;
        private ConfigEntry<bool> _liquidAnimation;

        // Pulse
        private ConfigEntry<PulseStyle> _pulseStyle;
        private ConfigEntry<int> _endPulses;
        private ConfigEntry<float> _warnSeconds;
        private ConfigEntry<float> _blinkSpeed;

        // Messages
        private ConfigEntry<WarningMode> _timeWarning;
        private ConfigEntry<float> _timeWarningSeconds;
        private ConfigEntry<WarningMode> _hpWarning;
        private ConfigEntry<float> _hpWarningPercent;
        private ConfigEntry<MessagePosition> _messagePosition;
        private ConfigEntry<string> _messageColor;
        private ConfigEntry<int> _messageSize;

        internal static ConfigEntry<bool> RefillOnRecast;

        private void Awake()
        {
            // Assigned first because DebugLog and the event handlers write through Log.
            Log = Logger;
            Log.LogInfo($"{PluginName} {PluginVersion} loaded (Valheim {Version.GetVersionString()})");

            BindConfig();

            // Update sets _tracked before it calls _tracker.Update, so ReferenceMax in this
            // handler reads the shield that just started.
            _tracker.Started += reading =>
            {
                _announcer.Reset();
                DebugLog($"START  {Describe(reading)}  refMax(skill100)={ReferenceMax(_tracked):0} worldLevel={Game.m_worldLevel}");
            };
            _tracker.Recast += reading =>
            {
                // A recast restores the timer, so the announcer is reset and its warnings can fire
                // again for the refreshed barrier.
                _announcer.Reset();
                DebugLog($"RECAST  {Describe(reading)}");
            };
            _tracker.MaxChanged += (oldMax, newMax) => DebugLog($"MAX CHANGED  {oldMax:0} -> {newMax:0}");
            _tracker.WarningStarted += () =>
            {
                // Anchors the blink phase. Update passes the time since this moment to Blink, and
                // Intensity(0) is 0, so each warning starts from no pulse.
                _warnStarted = Time.time;
                DebugLog($"WARNING  {TimeText.Format(_tracker.Current.TimeLeft)} left");
            };
            _tracker.Ended += (kind, reading) =>
            {
                _announcer.Clear();
                // Update plays the end animation from _endReading only on frames where no shield
                // is found. A new shield cancels it.
                _ending = true;
                _endStarted = Time.time;
                _endReading = reading;
                DebugLog($"END {kind}  absorbed={reading.Absorbed:0} max={reading.Max:0} elapsed={reading.Elapsed:0.0}/{reading.Duration:0.0}");
            };
            _announcer.Announce += ShowWarning;

            // Applied after BindConfig, because RefillOnRecastPatch reads Enabled.Value and only
            // null-checks RefillOnRecast.
            _harmony.PatchAll();
        }

        private void BindConfig()
        {
            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. Off: no gauges, no messages, and RefillOnRecast does nothing (pure vanilla).");
            DebugLogging = Config.Bind("General", "DebugLogging", false,
                "Write detailed barrier readings to the BepInEx log (once a second while a barrier is up). "
                + "Only useful when reporting a bug.");
            RefillOnRecast = Config.Bind("General", "RefillOnRecast", false,
                "Off (vanilla): recasting on an active barrier only resets its timer. "
                + "On: recasting also restores the barrier's HP to the new cast's full amount. "
                + "Affects only your own barrier, whoever casts it.");

            // Values from this entry and the other Layout and Display entries reach GaugeView only
            // through FillSettings.
            _barSize = Config.Bind("Layout", "BarSize", BarSize.Grow,
                "Grow: the Bubble Bar gets taller with the caster's Blood Magic, like the health bar with "
                + "better food. Fixed: the Bubble Bar is always full height and a stronger barrier shows "
                + "more tick marks.");
            // AcceptableValueRange keeps the stored value within 5 to 200. The other ranged
            // entries work the same way.
            _heightPer100Hp = Config.Bind("Layout", "BubbleBarHeightPer100Hp", 38f,
                new ConfigDescription("Grow mode: how tall the Bubble Bar gets per 100 barrier HP, in HUD units. "
                    + "Default 38 (chosen in play testing): a skill-0 barrier is about half the Mercury "
                    + "Tube, a skill-100 barrier (700 HP) about 1.8x. 128 matches the vanilla health bar "
                    + "exactly. The bar never grows past the top of the screen.",
                    new AcceptableValueRange<float>(5f, 200f)));
            _hpPerTick = Config.Bind("Layout", "HpPerTick", 50f,
                new ConfigDescription("Grow mode: barrier HP between tick marks on the Bubble Bar.",
                    new AcceptableValueRange<float>(10f, 500f)));

            _offsetX = Config.Bind("Layout", "OffsetX", 0f,
                new ConfigDescription("Nudge the gauges left (-) or right (+), in HUD units - e.g. to make room "
                    + "for another HUD mod.", new AcceptableValueRange<float>(-500f, 500f)));
            _offsetY = Config.Bind("Layout", "OffsetY", 0f,
                new ConfigDescription("Nudge the gauges down (-) or up (+), in HUD units.",
                    new AcceptableValueRange<float>(-500f, 500f)));
            _scale = Config.Bind("Layout", "Scale", 1f,
                new ConfigDescription("Overall size of both gauges.", new AcceptableValueRange<float>(0.5f, 2f)));

            _liquidAnimation = Config.Bind("Display", "LiquidAnimation", true,
                "Swirl the liquid inside the gauges. Turn off for a still fill.");
            _showHpNumbers = Config.Bind("Display", "ShowHpNumbers", true,
                "Show the barrier HP number on the Bubble Bar.");
            _showTimeNumber = Config.Bind("Display", "ShowTimeNumber", true,
                "Show the time left on the Mercury Tube.");
            _bubbleColor = Config.Bind("Display", "BubbleColor", "#FFC24A",
                "Colour of the Bubble Bar's liquid, as a hex code (default: barrier gold).");
            _mercuryColor = Config.Bind("Display", "MercuryColor", "#E4F4FF",
                "Colour of the Mercury Tube's liquid, as a hex code (default: frost blue).");

            _pulseStyle = Config.Bind("Pulse", "PulseStyle", PulseStyle.Dim,
                "How the gauges pulse when the barrier ends and when time is running out. "
                + "Dim: they briefly fade and return. Flash: they briefly flash white.");
            _endPulses = Config.Bind("Pulse", "EndPulses", 2,
                new ConfigDescription("Pulses when the barrier breaks or runs out, before the gauges fade away. 0 = just fade.",
                    new AcceptableValueRange<int>(0, 5)));
            _warnSeconds = Config.Bind("Pulse", "WarnSeconds", 5f,
                new ConfigDescription("The Mercury Tube pulses when this many seconds are left. 0 = never.",
                    new AcceptableValueRange<float>(0f, 60f)));
            _blinkSpeed = Config.Bind("Pulse", "BlinkSpeed", 2f,
                new ConfigDescription("Pulses per second while time is running out.",
                    new AcceptableValueRange<float>(0.5f, 5f)));

            _timeWarning = Config.Bind("Messages", "TimeWarning", WarningMode.Off,
                "On-screen message as the barrier runs out. Once: when TimeWarningSeconds are left. "
                + "EveryTick: at each tick mark on the Mercury Tube.");
            _timeWarningSeconds = Config.Bind("Messages", "TimeWarningSeconds", 10f,
                new ConfigDescription("For TimeWarning = Once: seconds left when the message appears.",
                    new AcceptableValueRange<float>(1f, 120f)));
            _hpWarning = Config.Bind("Messages", "HpWarning", WarningMode.Off,
                "On-screen message as the barrier takes damage. Once: when HP drops to HpWarningPercent. "
                + "EveryTick: at each tick mark on the Bubble Bar.");
            _hpWarningPercent = Config.Bind("Messages", "HpWarningPercent", 25f,
                new ConfigDescription("For HpWarning = Once: percent of the barrier's HP left when the message appears.",
                    new AcceptableValueRange<float>(1f, 90f)));
            _messagePosition = Config.Bind("Messages", "MessagePosition", MessagePosition.Center,
                "Center: the game's large centre-screen text, made smaller and green so it isn't mistaken "
                + "for a boss or raid alert. TopLeft: the game's small top-left messages.");
            _messageColor = Config.Bind("Messages", "MessageColor", "#8FC93A",
                "Colour of centre messages, as a hex code (default: Yggdrasil porridge green).");
            _messageSize = Config.Bind("Messages", "MessageSize", 80,
                new ConfigDescription("Size of centre messages, as a percent of the game's own centre text.",
                    new AcceptableValueRange<int>(40, 100)));
        }

        private void OnDestroy()
        {
            // Only this plugin's own patches are removed.
            _harmony.UnpatchAll(_harmony.Id);
        }

        private void Update()
        {
            // Only the local player's barrier is followed.
            Player player = Player.m_localPlayer;
            SE_Shield found = player != null ? FindShield(player) : null;

            // The tracker and announcer settings are copied every frame, so config edits take
            // effect while the game runs.
            _tracker.WarnSeconds = _warnSeconds.Value;
            _announcer.HpMode = _hpWarning.Value;
            _announcer.TimeMode = _timeWarning.Value;
            _announcer.HpWarningPercent = _hpWarningPercent.Value;
            _announcer.TimeWarningSeconds = _timeWarningSeconds.Value;

            // The followed shield went away between frames: close it out before following the new one.
            if (_tracked != null && found != _tracked)
            {
                // The vanished shield is read as inactive. The tracker ends it only if it is still
                // the barrier being tracked, which fires Ended and starts the end animation. The
                // kind is Broken if its absorbed damage exceeds its max.
                _tracker.Update(Read(_tracked, false));
                _tracked = null;
            }

            if (found != null)
            {
                // If this is a different shield, the old one was already closed above, so the
                // tracker will start the new one rather than mix the two.
                _tracked = found;
            }

            if (!Enabled.Value)
            {
                // Keep the bookkeeping honest so nothing fires the moment the bar is switched off.
                if (found != null)
                {
                    _tracker.Update(Read(found, true));
                }
                // Drops any end animation in progress, so switching the setting back on does not
                // replay a stale one.
                _ending = false;
                _announcer.Clear();
                if (_view != null && _view.IsAlive)
                {
                    _view.SetVisible(false);
                }
                return;
            }

            // One definition of layout and colour for both the live gauges and the ending ones below.
            FillSettings();

            if (found != null)
            {
                // A live shield overrides an end animation that is still playing.
                _ending = false;
                _tracker.Update(Read(found, true));
                // When GaugeView.TryCreate returns null, this frame is skipped and creation is
                // tried again next frame.
                if (!EnsureView())
                {
                    return;
                }
                _view.Show(_tracker.Current, _settings);
                // For example, with BlinkSpeed 2 and 0.25 s into the warning, the phase is 0.5 and
                // the intensity is 1. Outside a warning the pulse is 0.
                float warn = _tracker.IsWarning ? PulseMath.Blink(Time.time - _warnStarted, _blinkSpeed.Value) : 0f;
                _view.ApplyPulse(_pulseStyle.Value, 0f, warn, 1f);
                // Gets the tick steps the view has just computed, so EveryTick messages line up
                // with the tick marks drawn.
                _announcer.Update(Time.time, _tracker.Current, _view.HpTickStep, _view.TimeTickStep, CanShowWarning());
                LogTick();
                return;
            }

            if (_ending && EnsureView())
            {
                // With 2 pulses: at 0.1 s, p is 0.4 and the pulse is about 0.9. At 0.7 s, the fade
                // is halfway, so alpha is 0.5. At 0.9 s the frame is Done.
                EndFrame frame = PulseMath.End(Time.time - _endStarted, _endPulses.Value, EndPulseSeconds, EndFadeSeconds);
                // Shows the frozen final reading, so the gauges hold their last values while they
                // pulse and fade.
                _view.Show(_endReading, _settings);
                _view.ApplyPulse(_pulseStyle.Value, frame.Pulse, 0f, frame.Alpha);
                if (!frame.Done)
                {
                    return;
                }
                // Falls through to hide the view once the fade has finished.
                _ending = false;
            }

            // Reached when there is no shield and no end animation, or when the view could not be
            // created during one.
            if (_view != null && _view.IsAlive)
            {
                _view.SetVisible(false);
            }
        }

        /// <summary>
        /// Fills the single reused settings object, so the live gauges and the end animation share
        /// one layout and colour.
        /// </summary>
        private void FillSettings()
        {
            _settings.BarSize = _barSize.Value;
            _settings.HeightPer100Hp = _heightPer100Hp.Value;
            _settings.HpPerTick = _hpPerTick.Value;
            _settings.LiquidAnimation = _liquidAnimation.Value;
            _settings.OffsetX = _offsetX.Value;
            _settings.OffsetY = _offsetY.Value;
            _settings.Scale = _scale.Value;
            _settings.ShowHpNumber = _showHpNumbers.Value;
            _settings.ShowTimeNumber = _showTimeNumber.Value;
            _settings.BubbleColor = _bubbleColorCache.Get(_bubbleColor.Value);
            _settings.MercuryColor = _mercuryColorCache.Get(_mercuryColor.Value);
        }

        internal static void DebugLog(string message)
        {
            // The null check lets DebugLog be called before BindConfig has created the entry.
            if (DebugLogging != null && DebugLogging.Value)
            {
                Log.LogInfo(message);
            }
        }

        private bool EnsureView()
        {
            // The view is created again whenever it is missing or no longer alive.
            if (_view == null || !_view.IsAlive)
            {
                _view = GaugeView.TryCreate();
            }
            return _view != null;
        }

        // Centre messages use one fixed slot: a new one replaces the last wherever it was. So a
        // warning waits until the central text is clear or still shows our own last message.
        // Top-left messages stack.
        private bool CanShowWarning()
        {
            // Top-left messages stack, so they never need to wait.
            if (_messagePosition.Value != MessagePosition.Center)
            {
                return true;
            }
            MessageHud hud = MessageHud.instance;
            if (hud == null || hud.m_messageCenterText == null)
            {
                return false;
            }
            // A centre text faded to an alpha of 0.05 or below counts as clear. Matching our own
            // last message also allows a new warning, so our warnings replace each other.
            return hud.m_messageCenterText.canvasRenderer.GetAlpha() <= 0.05f
                   || hud.m_messageCenterText.text == _lastMessage;
        }

        private void ShowWarning(string text)
        {
            MessageHud hud = MessageHud.instance;
            if (hud == null)
            {
                return;
            }
            if (_messagePosition.Value == MessagePosition.TopLeft)
            {
                hud.ShowMessage(MessageHud.MessageType.TopLeft, text);
                return;
            }
            // Adds the leading # if missing, as ColorSetting does, and wraps the text in size and
            // colour tags. The stored string is what CanShowWarning later recognises.
            string hex = _messageColor.Value.StartsWith("#") ? _messageColor.Value : "#" + _messageColor.Value;
            _lastMessage = $"<size={_messageSize.Value}%><color={hex}>{text}</color></size>";
            hud.ShowMessage(MessageHud.MessageType.Center, _lastMessage);
        }

        private void LogTick()
        {
            if (!DebugLogging.Value)
            {
                return;
            }
            // Counts down by frame time and logs at most once a second. It starts at 0, so the
            // first tick logs at once.
            _logTimer -= Time.deltaTime;
            if (_logTimer > 0f)
            {
                return;
            }
            _logTimer = 1f;
            DebugLog("tick  " + Describe(_tracker.Current));
        }

        private static SE_Shield FindShield(Player player)
        {
            // The first shield the player carries.
            System.Collections.Generic.List<StatusEffect> effects = player.GetSEMan().GetStatusEffects();
            // Returns the first SE_Shield in the list order the status effect manager gives, and
            // ignores any later ones.
            for (int i = 0; i < effects.Count; i++)
            {
                if (effects[i] is SE_Shield shield)
                {
                    return shield;
                }
            }
            return null;
        }

        private static BarrierReading Read(SE_Shield s, bool active)
        {
            // The shield object itself is the identity. Max comes from m_totalAbsorbDamage,
            // Absorbed from m_damage, Elapsed from m_time and Duration from m_ttl.
            return new BarrierReading(s, active, s.m_totalAbsorbDamage, s.m_damage, s.m_time, s.m_ttl);
        }

        private static float ReferenceMax(SE_Shield s)
        {
            // Reads the shield's base and per-level absorb fields. The result is used only in the
            // START debug log line.
            return GaugeMath.ReferenceMax(s.m_absorbDamage, s.m_absorbDamagePerSkillLevel,
                s.m_absorbDamageWorldLevel, Game.m_worldLevel);
        }

        private static string Describe(BarrierReading r)
        {
            // For example, 250 HP left of 400 with 12.3 s of 60 s left gives "hp 250/400  time 13s
            // (12.3/60.0s)".
            return $"hp {r.Remaining:0}/{r.Max:0}  time {TimeText.Format(r.TimeLeft)} ({r.TimeLeft:0.0}/{r.Duration:0.0}s)";
        }
    }
}
