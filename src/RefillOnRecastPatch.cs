using HarmonyLib;

namespace BubbleGauge
{
    // Opt-in change to the barrier itself. The patch checks the switch on every call, so turning
    // the setting off takes effect without a restart.

    /// <summary>
    /// Off (vanilla): recasting on an active barrier only refreshes its timer; its HP stays.
    /// On: the damage taken is cleared, so the HP is restored to the new cast's full amount.
    /// </summary>
    [HarmonyPatch(typeof(SE_Shield), nameof(SE_Shield.SetLevel))]
    internal static class RefillOnRecastPatch
    {
        private static void Postfix(SE_Shield __instance)
        {
            if (Plugin.RefillOnRecast == null || !Plugin.RefillOnRecast.Value || !Plugin.Enabled.Value)
            {
                return;
            }
            // Your own barrier, whoever cast it (self-cast, or absorb shared by another player).
            if (__instance.m_character == null || __instance.m_character != Player.m_localPlayer)
            {
                return;
            }
            // As a postfix this runs after SetLevel has set the new cast's total. With the damage
            // cleared, Remaining equals that full total.
            __instance.m_damage = 0f;
        }
    }
}
