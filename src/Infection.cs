/*
 * Tracks who is infected and keeps that agreement across the lobby with five named messages. Every
 * machine keeps LocalInfected for its own player, while only the host fills the infected set of
 * client ids. Bites, antidote injections, spread on takeoff and the Company purge all route
 * through host handlers. These reach the affected client through messages, or through SetLocal
 * when that client is the host itself. Every change to the local state goes through SetLocal,
 * which notifies Symptoms only when the value actually changes.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;

namespace Infected
{
    // Who is infected and the messages that keep that agreed across the lobby.
    //
    // The host owns truth. A client reports its own bite, the host adds it to the set and tells that
    // client it is infected, and everything else is derived from the set. Spread and the purge are
    // host decisions for the same reason: a client that decided for itself would disagree with the
    // host about who is infected.
    internal static class Infection
    {
        private const string BittenMessage = "Infected.Bitten";
        private const string StateMessage = "Infected.State";
        private const string PurgeMessage = "Infected.Purge";
        private const string AntidoteUseMessage = "Infected.AntidoteUse";
        private const string AntidoteResultMessage = "Infected.AntidoteResult";

        private const int CompanyLevelId = 3;

        // Whether this client is infected.
        internal static bool LocalInfected;

        /// <summary>
        /// Holds client ids and is only written on the host. Tick removes dead or departed players
        /// from it.
        /// </summary>
        private static readonly HashSet<ulong> infected = new HashSet<ulong>();

        /// <summary>
        /// Cleared on landing and set when spread runs, which limits spread to one attempt per
        /// trip.
        /// </summary>
        private static bool spreadDoneThisTrip;
        /// <summary>
        /// Cleared in HostCheckCompanyPurge whenever the ship is not landed, which limits the purge
        /// to once per landing.
        /// </summary>
        private static bool purgeSentThisLanding;

        /// <summary>
        /// Handlers are only stored here. Net registers them with Netcode when a lobby starts.
        /// </summary>
        internal static void RegisterMessages()
        {
            Net.Handle(BittenMessage, OnBittenReceived);
            Net.Handle(StateMessage, OnStateReceived);
            Net.Handle(PurgeMessage, OnPurgeReceived);
            Net.Handle(AntidoteUseMessage, OnAntidoteUseReceived);
            Net.Handle(AntidoteResultMessage, OnAntidoteResultReceived);
        }

        internal static void Reset()
        {
            LocalInfected = false;
            infected.Clear();
            spreadDoneThisTrip = false;
            purgeSentThisLanding = false;
        }

        internal static PlayerControllerB LocalPlayer =>
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        // ----- infection -------------------------------------------------------------------------

        internal static void OnLocalBitten()
        {
            var local = LocalPlayer;
            if (local == null || local.isPlayerDead)
                return;
            // Set before any network check, so an offline bite still infects the local player.
            SetLocal(true, fromBite: true);

            if (!Net.IsConnected)
                return;
            // The host records its own bite directly. A client reports to client id 0, the server,
            // with a one-byte payload.
            if (Net.IsHost)
                infected.Add(local.actualClientId);
            else
                Net.Send(BittenMessage, 0, new byte[] { 1 });
        }

        private static void OnBittenReceived(ulong senderClientId, FastBufferReader reader)
        {
            if (!Net.IsHost)
                return;
            var player = FindPlayer(senderClientId);
            // A bite report from a dead or unknown sender is ignored.
            if (player != null && !player.isPlayerDead)
                infected.Add(senderClientId);
        }

        private static void OnStateReceived(ulong senderClientId, FastBufferReader reader)
        {
            // Only state from the host is accepted. Byte 0 carries infected (non-zero) or clean.
            if (!Net.FromHost(senderClientId))
                return;
            var payload = Net.ReadAll(reader);
            if (payload != null)
                SetLocal(payload[0] != 0, fromBite: false);
        }

        private static void OnPurgeReceived(ulong senderClientId, FastBufferReader reader)
        {
            // Only a purge sent by the host starts the purge locally.
            if (Net.FromHost(senderClientId))
                Symptoms.BeginPurge();
        }

        // ----- antidote --------------------------------------------------------------------------

        internal static void RequestAntidote(PlayerControllerB target)
        {
            var injector = LocalPlayer;
            if (injector == null)
                return;
            // Offline the bite stayed local, so only a self-injection can act, and it acts here.
            if (!Net.IsConnected)
            {
                // The result is [currently infected, 0]: a cure happens only if the local player
                // was infected, and a self-injection is flagged as 0.
                if (target == injector)
                    ApplyAntidoteResult(new byte[] { (byte)(LocalInfected ? 1 : 0), 0 });
                return;
            }
            if (Net.IsHost)
            {
                HostApplyAntidote(injector.actualClientId, target.actualClientId);
                return;
            }
            // The target id travels as the 8 bytes of a ulong.
            Net.Send(AntidoteUseMessage, 0, BitConverter.GetBytes(target.actualClientId));
        }

        private static void OnAntidoteUseReceived(ulong senderClientId, FastBufferReader reader)
        {
            if (!Net.IsHost)
                return;
            var payload = Net.ReadAll(reader);
            // Payloads shorter than a ulong are dropped rather than read.
            if (payload == null || payload.Length < sizeof(ulong))
                return;
            HostApplyAntidote(senderClientId, BitConverter.ToUInt64(payload, 0));
        }

        private static void HostApplyAntidote(ulong injectorClientId, ulong targetClientId)
        {
            // Remove returns true only if the target was infected, so injecting a clean player
            // cures nothing.
            var cured = infected.Remove(targetClientId);
            // Byte 0 is cured and byte 1 is whether someone else injected. For example, client 2
            // curing infected client 5 gives [1, 1], and a clean self-injection gives [0, 0].
            var result = new byte[] { (byte)(cured ? 1 : 0), (byte)(injectorClientId == targetClientId ? 0 : 1) };
            // The result goes to the target, not to the injector.
            if (targetClientId == NetworkManager.Singleton.LocalClientId)
                ApplyAntidoteResult(result);
            else
                Net.Send(AntidoteResultMessage, targetClientId, result);
        }

        private static void OnAntidoteResultReceived(ulong senderClientId, FastBufferReader reader)
        {
            if (!Net.FromHost(senderClientId))
                return;
            var payload = Net.ReadAll(reader);
            if (payload != null && payload.Length >= 2)
                ApplyAntidoteResult(payload);
        }

        private static void ApplyAntidoteResult(byte[] result)
        {
            var cured = result[0] != 0;
            if (cured)
                SetLocal(false, fromBite: false);
            Symptoms.OnAntidote(cured, result[1] != 0);
        }

        private static void SetLocal(bool value, bool fromBite)
        {
            // Returning on an unchanged value keeps Symptoms from reacting twice to the same
            // state.
            if (LocalInfected == value)
                return;
            LocalInfected = value;
            Symptoms.OnInfectionChanged(value, fromBite);
        }

        private static void HostInfect(ulong clientId)
        {
            infected.Add(clientId);
            if (clientId == NetworkManager.Singleton.LocalClientId)
            {
                SetLocal(true, fromBite: false);
                return;
            }
            // A remote client learns of its infection through the state message.
            Net.Send(StateMessage, clientId, new byte[] { 1 });
        }

        // ----- host-side per-frame work ----------------------------------------------------------

        internal static void Tick(PlayerControllerB local)
        {
            // A death clears the local infection.
            if (LocalInfected && local.isPlayerDead)
                SetLocal(false, fromBite: false);

            // The death check above runs on every machine. Everything after it is host-only.
            if (!Net.IsHost || StartOfRound.Instance == null)
                return;

            // Forget anyone who died or left. They are not "cured", they are gone.
            if (infected.Count > 0)
                infected.RemoveWhere(id =>
                {
                    // FindPlayer only matches controlled players, so a player who left is removed
                    // too.
                    var player = FindPlayer(id);
                    return player == null || player.isPlayerDead;
                });
            HostCheckCompanyPurge();
        }

        // ----- host-side spread ------------------------------------------------------------------

        internal static void OnShipLanded() => spreadDoneThisTrip = false;

        // Once the ship has left the moon: if anyone aboard is infected and someone aboard is not,
        // one random clean player aboard catches it.
        internal static void HostOnShipLeft()
        {
            if (!Net.IsHost || spreadDoneThisTrip || !Plugin.SpreadOnTakeoff.Value)
                return;
            // Set before checking who is aboard, so a trip with no one to infect is not retried.
            spreadDoneThisTrip = true;

            var aboardInfected = false;
            var aboardClean = new List<PlayerControllerB>();
            foreach (var player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                    continue;
                // Only players in the ship room or the elevator count as aboard.
                if (!player.isInHangarShipRoom && !player.isInElevator)
                    continue;
                if (infected.Contains(player.actualClientId))
                    aboardInfected = true;
                else
                    aboardClean.Add(player);
            }

            if (!aboardInfected || aboardClean.Count == 0)
                return;
            // The integer Random.Range excludes its upper bound, so any clean player aboard can be
            // picked.
            HostInfect(aboardClean[UnityEngine.Random.Range(0, aboardClean.Count)].actualClientId);
        }

        // ----- host-side Company purge -----------------------------------------------------------

        private static void HostCheckCompanyPurge()
        {
            var round = StartOfRound.Instance;
            // The flag is cleared whenever the ship is not on the ground, which re-arms the purge
            // for the next landing.
            if (!round.shipHasLanded || round.inShipPhase)
            {
                purgeSentThisLanding = false;
                return;
            }
            if (purgeSentThisLanding || !Plugin.CompanyPurge.Value)
                return;
            // No purge is sent when no one is infected.
            if (!AtCompany(round.currentLevel) || infected.Count == 0)
                return;

            purgeSentThisLanding = true;
            // SendToClients skips the host, so the host starts its own purge directly.
            Net.SendToClients(PurgeMessage, new byte[] { 1 });
            Symptoms.BeginPurge();
        }

        private static bool AtCompany(SelectableLevel level)
        {
            // The Company level matches either by its level id or by its scene name.
            return level != null && (level.levelID == CompanyLevelId || level.sceneName == "CompanyBuilding");
        }

        private static PlayerControllerB FindPlayer(ulong clientId)
        {
            foreach (var player in StartOfRound.Instance.allPlayerScripts)
                if (player != null && player.isPlayerControlled && player.actualClientId == clientId)
                    return player;
            return null;
        }
    }
}
