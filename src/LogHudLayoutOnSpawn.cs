using HarmonyLib;
using UnityEngine;

namespace BubbleGauge
{
    /// <summary>
    /// Where the HUD's pieces are actually sitting. Writes to the BepInEx log only while
    /// DebugLogging is on, and only when the local player spawns.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class LogHudLayoutOnSpawn
    {
        private static void Postfix(Player __instance)
        {
            // Read without a null check because the config is bound before the patches are
            // applied.
            if (!Plugin.DebugLogging.Value)
            {
                return;
            }
            // OnSpawned fires for every player's character; only the local one is logged.
            if (__instance != Player.m_localPlayer || Hud.instance == null)
            {
                return;
            }
            LogRect("healthBarRoot", Hud.instance.m_healthBarRoot);
            LogRect("healthPanel", Hud.instance.m_healthPanel);
            LogRect("gpRoot", Hud.instance.m_gpRoot);
            // Name and cooldown are text components, and their rects are logged only when they are
            // present.
            if (Hud.instance.m_gpName != null)
            {
                LogRect("gpName", Hud.instance.m_gpName.rectTransform);
            }
            if (Hud.instance.m_gpCooldown != null)
            {
                LogRect("gpCooldown", Hud.instance.m_gpCooldown.rectTransform);
            }
        }

        private static void LogRect(string label, RectTransform rt)
        {
            if (rt == null)
            {
                Plugin.DebugLog("HUD " + label + ": null");
                return;
            }
            Vector3[] corners = new Vector3[4];
            // Unity fills the corners bottom-left, top-left, top-right, bottom-right, so indexes 0
            // and 2 span the rect.
            rt.GetWorldCorners(corners);
            Plugin.DebugLog(
                $"HUD {label}: active={rt.gameObject.activeInHierarchy} parent='{rt.parent?.name}' " +
                $"anchorMin={rt.anchorMin} anchorMax={rt.anchorMax} pivot={rt.pivot} " +
                $"anchoredPos={rt.anchoredPosition} size={rt.sizeDelta} rotZ={rt.localEulerAngles.z:0} " +
                $"screenBL={corners[0]} screenTR={corners[2]}");
        }
    }
}
