/*
 * Creates the antidote as a networked, grabbable item, places one antidote in the facility each
 * round, and supplies the targeting and sound used when it is injected. Register builds the prefab
 * and the Item when the plugin loads, using the antidote's own settings. ApplyTemplate later
 * copies the remaining settings from a stock item once a lobby's item list exists, and then
 * re-applies the antidote's own settings. Tick runs every frame on the host. It spawns the item,
 * and each client's AntidoteItem.Start calls OnSpawned, which shows the arrival tip. The
 * spawnedToday flag is shared between Tick and OnRoundEnded and allows at most one spawn until it
 * is cleared.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace Infected
{
    internal static class Antidote
    {
        private const int PropsLayer = 6;
        private const int ScanNodeLayer = 22;

        /// <summary>
        /// Length in metres of the ray cast from the holder's camera in TargetFor.
        /// </summary>
        private const float InjectRange = 3f;
        /// <summary>
        /// Used for both the sample count and the clip's rate in MakeHiss, so the hiss always lasts
        /// the same time.
        /// </summary>
        private const int SampleRate = 44100;

        /// <summary>
        /// Created in Register, filled in by ApplyTemplate, and used by Tick as the source of the
        /// prefab and the resting rotation.
        /// </summary>
        internal static Item ItemType;

        /// <summary>
        /// Set only after a template was found, so a lobby start that finds none lets the next
        /// lobby start try again.
        /// </summary>
        private static bool templateApplied;
        /// <summary>
        /// Set by Tick when it spawns an antidote and cleared by OnRoundEnded, so a round gets at
        /// most one antidote.
        /// </summary>
        private static bool spawnedToday;
        /// <summary>
        /// Built on first use by PlayInject and reused afterwards.
        /// </summary>
        private static AudioClip injectClip;

        /// <summary>
        /// Creates ItemType before adding AntidoteItem, because the component is pointed at it.
        /// ApplyOwnSettings runs here so the item is usable before any template has been applied.
        /// </summary>
        internal static void Register()
        {
            var prefab = NetworkPrefabs.CreateNetworkPrefab("InfectedAntidote");
            prefab.layer = PropsLayer;
            prefab.tag = "PhysicsProp";

            ItemType = ScriptableObject.CreateInstance<Item>();
            ItemType.name = "InfectedAntidote";
            ItemType.spawnPrefab = prefab;
            ApplyOwnSettings();

            var collider = prefab.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.center = Vector3.zero;
            // Trigger box sized to the syringe, which runs along local up from about -0.2 to 0.17
            // in AntidoteModel.
            collider.size = new Vector3(0.12f, 0.36f, 0.12f);

            var audio = prefab.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.spatialBlend = 1f;
            audio.rolloffMode = AudioRolloffMode.Linear;
            // Linear rolloff makes the item's own sounds fade to silence at 15 m.
            audio.maxDistance = 15f;

            // The barrel's renderer is returned and becomes mainObjectRenderer.
            var renderer = AntidoteModel.Build(prefab.transform);
            AddScanNode(prefab.transform);

            var component = prefab.AddComponent<AntidoteItem>();
            component.itemProperties = ItemType;
            component.grabbable = true;
            component.grabbableToEnemies = true;
            component.mainObjectRenderer = renderer;

            Items.RegisterItem(ItemType);
        }

        private static void AddScanNode(Transform parent)
        {
            var node = new GameObject("ScanNode");
            node.layer = ScanNodeLayer;
            node.transform.SetParent(parent, false);

            var collider = node.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.size = Vector3.one * 0.4f;

            var properties = node.AddComponent<ScanNodeProperties>();
            properties.headerText = "Antidote";
            properties.subText = "Cures the infection";
            properties.nodeType = 0;
            // Scannable from 1 to 13 units, and only with line of sight.
            properties.minRange = 1;
            properties.maxRange = 13;
            properties.requiresLineOfSight = true;
            properties.creatureScanID = -1;
        }

        // A stock item -- the inhalant, or failing that the flashlight or any other non-scrap item --
        // supplies the remaining item settings. The item list is only available once a lobby exists,
        // which is why this does not run at startup.
        internal static void ApplyTemplate()
        {
            if (templateApplied)
                return;
            var round = StartOfRound.Instance;
            if (round == null || round.allItemsList == null)
                return;

            Item template = null;
            // The inhalant is preferred over the flashlight. The loop stops at the first name that
            // is found.
            foreach (var name in new[] { "TZP-Inhalant", "Flashlight" })
            {
                template = round.allItemsList.itemsList.Find(item => item != null && item.itemName == name);
                if (template != null)
                    break;
            }
            if (template == null)
                template = round.allItemsList.itemsList.Find(item => item != null && !item.isScrap && item != ItemType);
            if (template == null)
                return;

            templateApplied = true;
            foreach (var field in typeof(Item).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                // spawnPrefab must stay the syringe prefab built in Register, and itemId is left
                // as it is.
                if (field.Name == "itemId" || field.Name == "spawnPrefab")
                    continue;
                // Reference-typed fields end up shared with the template's objects.
                // ApplyOwnSettings therefore assigns fresh arrays and lists instead of editing the
                // copied ones.
                field.SetValue(ItemType, field.GetValue(template));
            }
            // Overwrites the copied name, value, weight and other fields with the antidote's own
            // values.
            ApplyOwnSettings();
        }

        // The antidote's own settings. Kept separate so they are re-applied after the template step.
        private static void ApplyOwnSettings()
        {
            ItemType.itemName = "Antidote";
            ItemType.isScrap = false;
            ItemType.creditsWorth = 0;
            ItemType.minValue = 0;
            ItemType.maxValue = 0;
            ItemType.weight = 1.02f;
            ItemType.toolTips = new[] { "Inject : [LMB]" };
            ItemType.twoHanded = false;
            ItemType.twoHandedAnimation = false;
            ItemType.holdButtonUse = false;
            ItemType.requiresBattery = false;
            ItemType.automaticallySetUsingPower = false;
            ItemType.syncUseFunction = false;
            ItemType.syncGrabFunction = false;
            ItemType.syncDiscardFunction = false;
            ItemType.syncInteractLRFunction = false;
            ItemType.saveItemVariable = false;
            ItemType.isDefensiveWeapon = false;
            ItemType.isConductiveMetal = false;
            ItemType.canBeGrabbedBeforeGameStart = true;
            ItemType.itemSpawnsOnGround = false;
            ItemType.useAnim = "";
            ItemType.meshVariants = new Mesh[0];
            ItemType.materialVariants = new Material[0];
            ItemType.spawnPositionTypes = new List<ItemGroup>();
            // Also used as the spawn rotation in Tick. The 90 degrees on z lays the upright
            // syringe on its side.
            ItemType.restingRotation = new Vector3(0f, 0f, 90f);
            ItemType.verticalOffset = 0.05f;
        }

        // ----- appearance ------------------------------------------------------------------------

        // Host only: once per round, on a landed day past the configured hour, one antidote is placed in
        // the facility, on an unused scrap spawn or, failing that, an inside AI node.
        internal static void Tick()
        {
            // Only the host spawns, so clients never create a duplicate antidote.
            if (!Net.IsHost || spawnedToday)
                return;
            var round = StartOfRound.Instance;
            var time = TimeOfDay.Instance;
            if (round == null || time == null || round.inShipPhase || !round.shipHasLanded || round.shipIsLeaving)
                return;
            if (round.currentLevel == null || !round.currentLevel.spawnEnemiesAndScrap)
                return;
            // Guards the division below against zero.
            if (time.numberOfHours <= 0)
                return;

            // Converts the configured hour into the day's 0–1 progress. For example, with hour 12
            // and an 18-hour day, (12 - 6) / 18 ≈ 0.33.
            var thresholdNormalized = (Plugin.AntidoteSpawnHour.Value - DayStartHour) / time.numberOfHours;
            if (time.normalizedTimeOfDay < thresholdNormalized)
                return;

            // With no spawn point, spawnedToday stays false and the next frame tries again.
            if (!FindSpawnPoint(out var position))
                return;

            // Set before spawning so a later frame cannot place a second antidote.
            spawnedToday = true;
            // Parented to the round's scrap container when one exists, otherwise left at the scene
            // root.
            var parent = RoundManager.Instance != null ? RoundManager.Instance.spawnedScrapContainer : null;
            var instance = Object.Instantiate(ItemType.spawnPrefab, position,
                Quaternion.Euler(ItemType.restingRotation), parent);
            var item = instance.GetComponent<AntidoteItem>();
            item.fallTime = 0f;
            item.isInFactory = true;
            // Spawning replicates the object to clients, where AntidoteItem.Start calls OnSpawned.
            instance.GetComponent<NetworkObject>().Spawn();
        }

        private const float DayStartHour = 6f;

        /// <summary>
        /// Unused scrap spawns are preferred. Inside AI nodes are used only when no unused scrap
        /// spawn remains.
        /// </summary>
        private static bool FindSpawnPoint(out Vector3 position)
        {
            position = Vector3.zero;
            var candidates = new List<Vector3>();
            foreach (var spawn in Object.FindObjectsOfType<RandomScrapSpawn>())
                if (!spawn.spawnUsed)
                    candidates.Add(spawn.transform.position);
            if (candidates.Count == 0 && RoundManager.Instance != null && RoundManager.Instance.insideAINodes != null)
                foreach (var node in RoundManager.Instance.insideAINodes)
                    if (node != null)
                        candidates.Add(node.transform.position);
            if (candidates.Count == 0)
                return false;
            // The integer Random.Range excludes its upper bound, so every index is reachable. The
            // 0.3 lift keeps the item above the floor.
            position = candidates[Random.Range(0, candidates.Count)] + Vector3.up * 0.3f;
            return true;
        }

        /// <summary>
        /// Clears the daily limit so the next landing can spawn another antidote.
        /// </summary>
        internal static void OnRoundEnded() => spawnedToday = false;

        /// <summary>
        /// Runs on every machine as each antidote starts. The tip is shown only on a landed moon
        /// and only for a copy that is not in the ship or elevator.
        /// </summary>
        internal static void OnSpawned(AntidoteItem item)
        {
            var round = StartOfRound.Instance;
            if (!Plugin.AnnounceAntidote.Value || round == null || round.inShipPhase || !round.shipHasLanded)
                return;
            if (item.isInShipRoom || item.isInElevator)
                return;
            if (HUDManager.Instance == null)
                return;
            HUDManager.Instance.DisplayTip("Antidote delivered", "The Company has left one antidote somewhere in the facility.");
        }

        // ----- use -------------------------------------------------------------------------------

        // The living player the holder is aiming at within a short range, or the holder themselves.
        internal static PlayerControllerB TargetFor(PlayerControllerB holder)
        {
            var camera = holder.gameplayCamera.transform;
            // RaycastAll returns hits in no set order, so the loop below keeps the nearest one
            // itself. Triggers are included in the hits.
            var hits = Physics.RaycastAll(camera.position, camera.forward, InjectRange,
                StartOfRound.Instance.playersMask, QueryTriggerInteraction.Collide);
            PlayerControllerB target = null;
            var nearest = float.MaxValue;
            foreach (var hit in hits)
            {
                var candidate = hit.collider.GetComponentInParent<PlayerControllerB>();
                // Skips the holder's own colliders, dead players and players not under control.
                if (candidate == null || candidate == holder || !candidate.isPlayerControlled || candidate.isPlayerDead)
                    continue;
                if (hit.distance < nearest)
                {
                    target = candidate;
                    nearest = hit.distance;
                }
            }
            // When nothing valid is hit, the injection lands on the holder.
            return target != null ? target : holder;
        }

        // A short hiss on the holder's own audio source, built in code.
        internal static void PlayInject(PlayerControllerB holder)
        {
            if (injectClip == null)
                injectClip = MakeHiss();
            if (holder.movementAudio != null)
                holder.movementAudio.PlayOneShot(injectClip, 0.8f);
        }

        private static AudioClip MakeHiss()
        {
            // 44100 × 0.35 gives 15435 samples, about a third of a second.
            const int length = (int)(SampleRate * 0.35f);
            var samples = new float[length];
            // The fixed seed produces the same noise every time the clip is built.
            var random = new System.Random(7);
            float filtered = 0f;
            for (var i = 0; i < length; i++)
            {
                var progress = (float)i / length;
                // The attack ramps up to full over the first 5% of the clip (progress × 20 reaches
                // 1 at 0.05), then the level decays as (1 - progress)². At the midpoint the
                // envelope is 0.25.
                var envelope = Mathf.Min(1f, progress * 20f) * Mathf.Pow(1f - progress, 2f);
                var noise = (float)(random.NextDouble() * 2 - 1);
                // A one-pole low-pass that moves 60% toward each new noise sample, which softens
                // the top end.
                filtered = Mathf.Lerp(filtered, noise, 0.6f);
                samples[i] = filtered * envelope * 0.5f;
            }
            // Creates a mono clip that is not streamed, then fills it from the buffer.
            var clip = AudioClip.Create("AntidoteHiss", length, 1, SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
