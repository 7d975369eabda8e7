/*
 * Keeps the shared registry of rats and the network traffic around them. On the host, Tick arms a
 * spawn timer for each player, spawns rats at hidden nav-mesh points and broadcasts every rat's
 * position ten times a second. HostSpawn, HostDespawn and HostBite change the rats dictionary and
 * send matching messages. Clients handle those messages by building, moving and destroying
 * replicas in the same dictionary, keyed by the host's ids. OnBite runs on every machine, but only
 * the bitten player's own machine applies damage and infection, and OnRoundEnded clears all state
 * for the next landing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Infected
{
    // Rats hunt players across the whole facility on a NavMeshAgent, the game's own
    // pathfinding, so they go around walls instead of through them. The host owns all AI
    // and broadcasts positions; every client shows replicas that follow those positions.
    internal static class Rats
    {
        /// <summary>
        /// The host and clients both fill this by rat id. Destroyed Unity objects compare equal to
        /// null, which is why entries are null-checked before use.
        /// </summary>
        private static readonly Dictionary<int, Rat> rats = new Dictionary<int, Rat>();
        /// <summary>
        /// Timers are keyed by actualClientId and created the first time a player is seen. They
        /// persist until OnRoundEnded, so a player's daily spawn count carries across entering and
        /// leaving the facility.
        /// </summary>
        private static readonly Dictionary<ulong, SpawnTimer> timers = new Dictionary<ulong, SpawnTimer>();
        /// <summary>
        /// OnRoundEnded does not reset this counter, so ids keep rising across landings and never
        /// repeat within a session.
        /// </summary>
        private static int nextId = 1;

        private class SpawnTimer
        {
            internal int spawned;
            /// <summary>
            /// A negative value means the timer is not armed, and the next eligible frame starts a
            /// fresh wait.
            /// </summary>
            internal float next = -1f;
        }

        private const string SpawnMessage = "Infected.RatSpawn";
        private const string MoveMessage = "Infected.RatMove";
        private const string DespawnMessage = "Infected.RatDespawn";
        private const string BiteMessage = "Infected.RatBite";
        /// <summary>
        /// Positions go out ten times a second, and replicas smooth the gaps in FollowNetState.
        /// </summary>
        private const float BroadcastInterval = 0.1f;

        /// <summary>
        /// With MaxBitesPerDay = 1 this turns true after the first bite. With 0 it is always true,
        /// so the spawn loop never arms a timer and no rats appear.
        /// </summary>
        internal static bool BitesUsedUp => bitesToday >= Plugin.MaxBitesPerDay.Value;

        // Bites handed out since the last landing. Host only.
        private static int bitesToday;

        internal static void RegisterMessages()
        {
            Net.Handle(SpawnMessage, OnSpawnReceived);
            Net.Handle(MoveMessage, OnMoveReceived);
            Net.Handle(DespawnMessage, OnDespawnReceived);
            Net.Handle(BiteMessage, OnBiteReceived);
        }

        // Host only.
        internal static void Tick()
        {
            if (!Net.IsHost) return;
            HostSpawnTick();
            HostBroadcast();
        }

        // ---------------- host simulation ----------------

        private static void HostSpawnTick()
        {
            StartOfRound round = StartOfRound.Instance;
            // Spawning is allowed only while the ship is landed, not in ship phase and not
            // leaving.
            bool inFacility = round != null && !round.inShipPhase && round.shipHasLanded && !round.shipIsLeaving;

            if (round == null) return;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled) continue;
                if (!timers.TryGetValue(player.actualClientId, out SpawnTimer timer))
                {
                    timer = new SpawnTimer();
                    timers[player.actualClientId] = timer;
                }

                // Disarming the timer means a player who steps back inside waits a full interval
                // before the next rat, rather than getting one the moment they return.
                if (!inFacility || !player.isInsideFactory || player.isPlayerDead || BitesUsedUp)
                {
                    timer.next = -1f;
                    continue;
                }
                if (timer.spawned >= Plugin.RatsPerDay.Value) continue;
                // The first eligible frame only arms the timer, so no rat spawns the instant a
                // player walks in.
                if (timer.next < 0f) { timer.next = Time.time + NextInterval(); continue; }
                if (Time.time < timer.next) continue;
                // When the cap is reached the timer stays expired, so a new rat spawns as soon as
                // an existing one for this player despawns.
                if (CountSentAfter(player) >= Plugin.MaxRatsAtOnce.Value) continue;

                if (FindHiddenSpawn(player, out Vector3 position))
                {
                    HostSpawn(position, player);
                    timer.spawned++;
                    timer.next = Time.time + NextInterval();
                }
                else
                {
                    timer.next = Time.time + 5f; // try again in a few seconds
                }
            }
        }

        private static float NextInterval()
        {
            // Example: min 40 and max 110 give a random wait of 40 to 110 s, while min 2 and max 3
            // both become 5, giving exactly 5 s.
            float min = Mathf.Max(5f, Plugin.RatIntervalMin.Value);
            float max = Mathf.Max(min, Plugin.RatIntervalMax.Value);
            return UnityEngine.Random.Range(min, max);
        }

        private static int CountSentAfter(PlayerControllerB player)
        {
            int count = 0;
            // Rats are matched to the player by their Home reference, so only rats spawned for
            // this player count toward MaxAtOnce.
            foreach (Rat rat in rats.Values) if (rat != null && rat.Home == player) count++;
            return count;
        }

        private static void HostSpawn(Vector3 position, PlayerControllerB home)
        {
            int id = nextId++;
            Rat rat = RatModel.Build(position);
            rat.BeginHost(id, home);
            rats[id] = rat;

            // The spawn payload is an int id, three floats for position and a float yaw, the same
            // order OnSpawnReceived reads back.
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(id);
            WriteVector(writer, rat.transform.position);
            writer.Write(rat.transform.eulerAngles.y);
            Net.SendToClients(SpawnMessage, stream.ToArray());
        }

        private static float nextBroadcast;

        private static void HostBroadcast()
        {
            // With no rats nothing is sent, so replicas simply hold their last received state
            // until a despawn arrives.
            if (Time.time < nextBroadcast || rats.Count == 0) return;
            nextBroadcast = Time.time + BroadcastInterval;

            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            var alive = 0;
            // Live rats are counted first because the count goes ahead of the entries, and the
            // reader loops exactly that many times.
            foreach (Rat rat in rats.Values) if (rat != null) alive++;
            writer.Write(alive);
            foreach (Rat rat in rats.Values)
            {
                if (rat == null) continue;
                writer.Write(rat.Id);
                WriteVector(writer, rat.transform.position);
                writer.Write(rat.transform.eulerAngles.y);
                writer.Write(rat.IsChasing);
            }
            // Sequenced unreliable delivery can drop or discard late packets. That is acceptable
            // here because each broadcast carries full state and the next one replaces it.
            Net.SendToClients(MoveMessage, stream.ToArray(), NetworkDelivery.UnreliableSequenced);
        }

        internal static void HostDespawn(Rat rat)
        {
            rats.Remove(rat.Id);
            UnityEngine.Object.Destroy(rat.gameObject);
            // The id goes out as four raw bytes, which OnDespawnReceived reads back with
            // ReadInt32.
            Net.SendToClients(DespawnMessage, BitConverter.GetBytes(rat.Id));
        }

        // A rat reached its target and lands the bite.
        internal static void HostBite(Rat rat, PlayerControllerB victim)
        {
            // This counter lives only on the host and is reset by OnRoundEnded.
            bitesToday++;

            // That was the pack's last bite of the day: every other rat still has time on its
            // own lifetime clock, so break it off now rather than wait for them to wander off.
            if (BitesUsedUp)
            {
                foreach (Rat other in rats.Values)
                {
                    if (other == null || other == rat) continue;
                    other.RunOff();
                }
            }

            // Infection is rolled once on the host and sent with the bite, so every machine agrees
            // on the result. Example: a chance of 0.4 infects when Random.value is below 0.4.
            bool infects = UnityEngine.Random.value < Mathf.Clamp01(Plugin.InfectionChance.Value);
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(rat.Id);
            writer.Write(victim.actualClientId);
            writer.Write(infects);
            Net.SendToClients(BiteMessage, stream.ToArray());
            // Open ignores messages on the host, so the host applies the bite to itself directly
            // after sending it to the clients.
            OnBite(rat.Id, victim.actualClientId, infects);
        }

        private static void OnBite(int ratId, ulong victimClientId, bool infects)
        {
            // Every machine plays the hop and squeak, and a replica also switches to fleeing.
            if (rats.TryGetValue(ratId, out Rat rat) && rat != null) rat.PlayBite();

            PlayerControllerB local = Infection.LocalPlayer;
            // From here on, only the victim's own machine continues, so damage and infection are
            // applied once.
            if (local == null || local.actualClientId != victimClientId || local.isPlayerDead) return;

            // Damage uses the victim's own BiteDamage setting, clamped so it is never below 0, and
            // callRPC lets the game share the hit with the others.
            local.DamagePlayer(Mathf.Max(0, Plugin.BiteDamage.Value), hasDamageSFX: true,
                callRPC: true, causeOfDeath: CauseOfDeath.Mauling);
            if (HUDManager.Instance != null) HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
            if (local.isPlayerDead) return; // the hit was the killing blow

            if (infects) Infection.OnLocalBitten();
            else if (!Infection.LocalInfected) Symptoms.OnBittenClean();
        }

        // ---------------- client replicas ----------------

        private static void OnSpawnReceived(ulong senderClientId, FastBufferReader reader)
        {
            BinaryReader r = Open(senderClientId, reader);
            if (r == null) return;
            try
            {
                int id = r.ReadInt32();
                Vector3 position = ReadVector(r);
                float yaw = r.ReadSingle();
                // A repeated spawn for an id that already exists is ignored, so no duplicate
                // replica is built.
                if (rats.ContainsKey(id)) return;

                Rat rat = RatModel.Build(position);
                rat.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                rat.BeginPuppet(id);
                rats[id] = rat;
            }
            catch (EndOfStreamException) { }
        }

        private static void OnMoveReceived(ulong senderClientId, FastBufferReader reader)
        {
            BinaryReader r = Open(senderClientId, reader);
            if (r == null) return;
            try
            {
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int id = r.ReadInt32();
                    Vector3 position = ReadVector(r);
                    float yaw = r.ReadSingle();
                    bool isChasing = r.ReadBoolean();
                    // Entries for ids this client does not know, for example ones whose spawn has
                    // not arrived yet, are skipped while the rest are still applied.
                    if (rats.TryGetValue(id, out Rat rat) && rat != null) rat.ApplyNetState(position, yaw, isChasing);
                }
            }
            catch (EndOfStreamException) { }
        }

        private static void OnDespawnReceived(ulong senderClientId, FastBufferReader reader)
        {
            BinaryReader r = Open(senderClientId, reader);
            if (r == null) return;
            try
            {
                int id = r.ReadInt32();
                if (rats.TryGetValue(id, out Rat rat))
                {
                    rats.Remove(id);
                    if (rat != null) UnityEngine.Object.Destroy(rat.gameObject);
                }
            }
            catch (EndOfStreamException) { }
        }

        private static void OnBiteReceived(ulong senderClientId, FastBufferReader reader)
        {
            BinaryReader r = Open(senderClientId, reader);
            if (r == null) return;
            try
            {
                int ratId = r.ReadInt32();
                ulong victim = r.ReadUInt64();
                bool infects = r.ReadBoolean();
                OnBite(ratId, victim, infects);
            }
            catch (EndOfStreamException) { }
        }

        private static BinaryReader Open(ulong senderClientId, FastBufferReader reader)
        {
            // Payloads are accepted only when they come from the host, and the host ignores them
            // because it already applied the change itself.
            if (!Net.FromHost(senderClientId) || Net.IsHost) return null;
            byte[] payload = Net.ReadAll(reader);
            return payload == null ? null : new BinaryReader(new MemoryStream(payload));
        }

        private static void WriteVector(BinaryWriter writer, Vector3 value)
        {
            writer.Write(value.x); writer.Write(value.y); writer.Write(value.z);
        }

        private static Vector3 ReadVector(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        // ---------------- shared helpers ----------------

        // A nav-mesh point the player can't see, 10 to 30 units away. Built on the inside
        // AI node list RoundManager keeps, so it sits inside the generated map.
        private static bool FindHiddenSpawn(PlayerControllerB player, out Vector3 position)
        {
            position = Vector3.zero;
            // Without RoundManager or inside nodes there is no spawn point, and HostSpawnTick
            // retries in 5 s.
            GameObject[] nodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : null;
            if (nodes == null || nodes.Length == 0) return false;

            Vector3 eyes = player.transform.position + Vector3.up * 1.6f;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            var hidden = new List<Vector3>();
            foreach (GameObject node in nodes)
            {
                if (node == null) continue;
                Vector3 point = node.transform.position;
                float distance = Vector3.Distance(point, player.transform.position);
                // Only nodes 10 to 30 units from the player's feet qualify.
                if (distance < 10f || distance > 30f) continue;
                if (!Physics.Linecast(eyes, point + Vector3.up * 0.3f, mask, QueryTriggerInteraction.Ignore)) continue; // in plain sight
                // Each node is moved onto the nav mesh within 2 units, so the agent added in
                // BeginHost starts on the mesh.
                if (!UnityEngine.AI.NavMesh.SamplePosition(point, out UnityEngine.AI.NavMeshHit hit, 2f, UnityEngine.AI.NavMesh.AllAreas)) continue;
                hidden.Add(hit.position);
            }
            if (hidden.Count == 0) return false;
            // One qualifying point is chosen at random, so spawns vary around the player.
            position = hidden[UnityEngine.Random.Range(0, hidden.Count)];
            return true;
        }

        internal static Vector3? RandomNodeNear(Vector3 from, float minDistance, float maxDistance)
        {
            GameObject[] nodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : null;
            if (nodes == null || nodes.Length == 0) return null;
            // This makes 12 random picks that may repeat. It returns null when none falls in range
            // and samples onto the mesh, and callers then widen the range or keep their current
            // path.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                GameObject node = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                if (node == null) continue;
                float distance = Vector3.Distance(node.transform.position, from);
                if (distance < minDistance || distance > maxDistance) continue;
                if (UnityEngine.AI.NavMesh.SamplePosition(node.transform.position, out UnityEngine.AI.NavMeshHit hit, 2f, UnityEngine.AI.NavMesh.AllAreas))
                    return hit.position;
            }
            return null;
        }

        // Clears every rat, timer and bite count for the next landing.
        internal static void OnRoundEnded()
        {
            // Every rat object is destroyed, on whichever machine this runs, before the dictionary
            // is emptied.
            foreach (Rat rat in rats.Values) if (rat != null) UnityEngine.Object.Destroy(rat.gameObject);
            rats.Clear();
            timers.Clear();
            bitesToday = 0;
        }
    }
}
