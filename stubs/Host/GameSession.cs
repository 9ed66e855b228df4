// The start's game, shared with the tests: BepInEx's chainloader, the game's HUD and local player,
// frames at 30 a second, and the commands a player types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public sealed class GameSession : IDisposable
    {
        public const float FrameSeconds = 1f / 30f;

        private readonly List<BaseUnityPlugin> _plugins = new List<BaseUnityPlugin>();

        public GameSession()
        {
            StubWorld.Reset();
            // The chainloader: each [BepInPlugin] class in the plugin DLLs beside the host.
            foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                foreach (Type type in PluginTypes(dll))
                {
                    // Each plugin gets its own GameObject named after its type, whereas the
                    // BepInEx chainloader adds every plugin to one shared manager object.
                    _plugins.Add((BaseUnityPlugin)new GameObject(type.Name).AddComponent(type));
                }
            }
            new GameObject("Hud", typeof(RectTransform)).AddComponent<Hud>();
            new GameObject("MessageHud", typeof(RectTransform)).AddComponent<MessageHud>();
            Player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = Player;
            Player.OnSpawned();
        }

        public Player Player { get; }

        private SE_Shield Shield => Player.GetSEMan().GetStatusEffects().OfType<SE_Shield>().FirstOrDefault()
            ?? throw new InvalidOperationException("no barrier is up");

        // One command line; what it prints goes to standard output.
        public void Run(string line)
        {
            string[] words = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "cast":
                    // HP comes from the caster's skill level, as in the game: 1 HP per level here.
                    var cast = new SE_Shield { m_ttl = Number(words[2]), m_absorbDamagePerSkillLevel = 1f };
                    Player.GetSEMan().AddStatusEffect(cast, true, 1, Number(words[1]));
                    break;
                case "hit":
                    Shield.m_damage += Number(words[1]);
                    break;
                case "wait":
                    Wait(Number(words[1]));
                    break;
                case "set":
                    _plugins[0].Config[words[1], words[2]].SetSerializedValue(words[3]);
                    break;
                case "message":
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, line.Trim().Substring("message".Length).Trim());
                    break;
                case "show":
                    Console.WriteLine(Show());
                    break;
                default:
                    throw new FormatException("unknown command '" + words[0] + "'");
            }
        }

        public void Wait(float seconds)
        {
            for (int frames = (int)Math.Round(seconds / FrameSeconds); frames > 0; frames--)
            {
                StubWorld.Frame(FrameSeconds);
            }
        }

        // What the gauges show, read from the HUD objects the plugin made.
        public string Show()
        {
            Transform root = Hud.instance.m_gpRoot.parent.Find("BubbleGauge");
            if (root == null || !root.gameObject.activeInHierarchy)
            {
                return "gauges hidden";
            }
            return string.Join(Environment.NewLine, new[] { "BubbleBar", "MercuryTube" }.Select(name => Gauge(root, name)));
        }

        public void Dispose()
        {
            foreach (BaseUnityPlugin plugin in _plugins)
            {
                UnityEngine.Object.Destroy(plugin.gameObject);
            }
        }

        private static string Gauge(Transform root, string name)
        {
            var gauge = (RectTransform)root.Find(name);
            var corners = new Vector3[4];
            gauge.GetWorldCorners(corners);
            Transform liquid = gauge.Find("Liquid");
            TMP_Text number = gauge.Find("Number").GetComponent<TMP_Text>();
            int ticks = Enumerable.Range(0, gauge.childCount).Select(gauge.GetChild)
                .Count(t => t.name == "Tick" && t.gameObject.activeSelf);
            float alpha = gauge.GetComponent<CanvasGroup>().alpha * root.GetComponent<CanvasGroup>().alpha;
            var texture = (Texture2D)liquid.GetComponent<RawImage>().texture;
            Color32 middle = texture.GetPixel(texture.width / 2, 0);
            return string.Format(CultureInfo.InvariantCulture,
                "{0} x={1:0} y={2:0} w={3:0} h={4:0} fill={5:0.00} number={6} ticks={7} alpha={8:0.00} flash={9:0.00} colour=#{10:X2}{11:X2}{12:X2} swirl={13:0.00}",
                name, corners[0].x, corners[0].y, corners[2].x - corners[0].x, corners[2].y - corners[0].y,
                ((RectTransform)liquid).anchorMax.y, number.gameObject.activeSelf ? number.text : "-", ticks, alpha,
                gauge.Find("Flash").GetComponent<Image>().color.a, middle.r, middle.g, middle.b,
                liquid.Find("Swirl").GetComponent<RawImage>().uvRect.y);
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static IEnumerable<Type> PluginTypes(string dll)
        {
            try
            {
                Assembly assembly = Assembly.LoadFrom(dll);
                return assembly.GetReferencedAssemblies().Any(a => a.Name == typeof(BaseUnityPlugin).Assembly.GetName().Name)
                    ? assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin)))
                    : Type.EmptyTypes;
            }
            catch (BadImageFormatException)
            {
                return Type.EmptyTypes;
            }
        }
    }
}
