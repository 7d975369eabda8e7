/*
 * Runs the mod's per-frame work after each player's Update, but only for the local player's own
 * controller, so it runs once per frame per machine.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace Infected
{
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class PlayerUpdatePatch
    {
        private static void Postfix(PlayerControllerB __instance)
        {
            if (!__instance.IsOwner || __instance != Infection.LocalPlayer)
                return;
            Infection.Tick(__instance);
            Symptoms.Tick(__instance);
            Rats.Tick();
            Antidote.Tick();
        }
    }
}
