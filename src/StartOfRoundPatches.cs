using HarmonyLib;

namespace Infected
{
    [HarmonyPatch(typeof(StartOfRound))]
    internal static class StartOfRoundPatches
    {
        // StartOfRound is a network object that exists for the whole lobby, so this is where each new
        // lobby begins. The item list is not available before this either, which is why the template
        // cannot be applied at plugin startup.
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void LobbyStarted()
        {
            // State is cleared before handlers are registered, so no message lands in the previous
            // lobby's state.
            Symptoms.Reset();
            Infection.Reset();
            // Resets the daily antidote flag for the new lobby.
            Antidote.OnRoundEnded();
            Antidote.ApplyTemplate();
            Net.OnLobbyStarted();
        }

        // Every unload path goes through here; Start() is not enough on its own.
        [HarmonyPatch("OnDestroy")]
        [HarmonyPrefix]
        private static void LobbyEnded()
        {
            // Prefix, so state clears before StartOfRound's own teardown.
            Rats.OnRoundEnded();
            Symptoms.Reset();
            Infection.Reset();
            Net.OnLobbyEnded();
        }

        /// <summary>
        /// Reopens spread for the next take-off.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("OnShipLandedMiscEvents")]
        private static void ShipLanded() => Infection.OnShipLanded();

        // The ship is committed to leaving; the day's round is over.
        [HarmonyPatch("ShipLeave")]
        [HarmonyPostfix]
        private static void ShipLeaving()
        {
            Rats.OnRoundEnded();
            // Lets the next landed day spawn another antidote.
            Antidote.OnRoundEnded();
        }

        [HarmonyPatch("ShipHasLeft")]
        [HarmonyPrefix]
        private static void ShipHasLeft() => Infection.HostOnShipLeft();
    }
}
