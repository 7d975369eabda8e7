/*
 * Plays one player's process inside its own load context, so StartOfRound.Instance,
 * HUDManager.Instance and the rest seen here belong to this machine alone. The lobby calls Boot
 * once, Host to build a scene, Frame every tick, Command for each typed command, and Quit then
 * Shutdown to end it. Host builds every player's body on every machine with the same layout, and
 * each Command changes this machine's copy of those players. Only use is limited to the machine
 * whose own player is named.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using GameNetcodeStuff;
using LethalLib.Modules;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace Example
{
    // One player's computer, run inside its own AssemblyLoadContext. It does the host game's and
    // BepInEx's part: loads the plugin, starts the network and builds each lobby.
    public sealed class Machine
    {
        /// <summary>
        /// PlayersLayer gives playersMask 1 &lt;&lt; 3 = 8, and RoomLayer, the wall's layer, is
        /// part of collidersAndRoomMaskAndDefault, 1 | 256 | 2048 = 2305 with layers 0 and 11.
        /// </summary>
        private const int PlayersLayer = 3, RoomLayer = 8;
        /// <summary>
        /// Where players stand aboard, 60 units along -x from the facility entrance at the origin.
        /// </summary>
        private static readonly Vector3 ShipRoom = new Vector3(-60f, 0f, 0f);

        private readonly int id, players;
        private readonly string folder;
        private readonly Action<ulong, string, byte[]> send;
        private readonly Func<(ulong, string, byte[])[]> receive;
        /// <summary>
        /// Created in Boot, so Host and Shutdown need Boot to have run first.
        /// </summary>
        private NetworkManager network;
        /// <summary>
        /// Parent of every GameObject Host builds, so destroying it in Quit removes the whole
        /// scene; the ScriptableObjects, such as the levels made in Boot, are not under it.
        /// </summary>
        private GameObject lobby;
        private SelectableLevel moon, company;

        public Machine(int id, int players, string folder, Action<string> output,
            Action<ulong, string, byte[]> send, Func<(ulong, string, byte[])[]> receive)
        {
            this.id = id;
            this.players = players;
            this.folder = folder;
            this.send = send;
            this.receive = receive;
            // Each line becomes, for example, "   1.25 Player 0: text": Time.time, read when the
            // line is printed, padded to seven characters with two decimals.
            Engine.Output = line => output(string.Format(CultureInfo.InvariantCulture, "{0,7:F2} Player {1}: {2}", Time.time, id, line));
            // Player 0 seeds with 1, player 1 with 2, so no two machines share a seed.
            Engine.Seed(id + 1);
        }

        /// <summary>
        /// Looked up at every use, so it is whatever StartOfRound is current in this context, and
        /// null before Host or once that object is destroyed.
        /// </summary>
        private StartOfRound Round => StartOfRound.Instance;
        /// <summary>
        /// number must index allPlayerScripts; for typed commands the lobby's Check keeps it in
        /// range.
        /// </summary>
        private PlayerControllerB Player(int number) => Round.allPlayerScripts[number];
        private PlayerControllerB Self => Player(id);

        // Like BepInEx: every plugin type in Infected.dll gets a GameObject of its own.
        public void Boot()
        {
            // Set before any plugin component is added because BaseUnityPlugin's constructor
            // builds its .cfg path from Paths.ConfigPath; each player gets
            // folder/playerN/BepInEx/config, so the settings files stay apart.
            Paths.ConfigPath = Path.Combine(folder, "player" + id, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // Resolved through this machine's own context, whose Load gives it a separate copy of
            // Infected with its own statics.
            var plugins = AssemblyLoadContext.GetLoadContext(typeof(Machine).Assembly).LoadFromAssemblyName(new AssemblyName("Infected"));
            // Only types deriving from BaseUnityPlugin and carrying BepInPlugin get a GameObject,
            // named with the type's full name.
            foreach (var type in plugins.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                new GameObject(type.FullName).AddComponent(type);
            network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            // Both levels are made once per Boot and reused by every land; only the moon has
            // spawnEnemiesAndScrap set.
            moon = ScriptableObject.CreateInstance<SelectableLevel>();
            moon.levelID = 1;
            moon.sceneName = "Level1Moon";
            moon.spawnEnemiesAndScrap = true;
            company = ScriptableObject.CreateInstance<SelectableLevel>();
            company.levelID = 3;
            company.sceneName = "CompanyBuilding";
        }

        public void Frame(float deltaTime) => Engine.RunFrame(deltaTime);

        // A new lobby: the network, then the players, the HUD, the item list, the round, the clock
        // and the facility.
        public void Host()
        {
            // This machine's id becomes its client id, and send and receive are the lobby's inbox
            // delegates, so messages reach only the other machines of this lobby.
            network.Connect((ulong)id, players, send, receive);
            lobby = new GameObject("Lobby");
            // Added first so that its Awake has set GameNetworkManager.Instance before the local
            // player is stored in it below.
            Add<GameNetworkManager>("GameNetworkManager");

            // Every machine builds all players, so numbers, names and positions agree across
            // machines.
            var all = new PlayerControllerB[players];
            for (var number = 0; number < players; number++)
            {
                var body = Add<NetworkObject>("Player " + number).gameObject;
                body.layer = PlayersLayer;
                // Player N's body is owned by client N, the id machine N connects with.
                body.GetComponent<NetworkObject>().ChangeOwnership((ulong)number);
                var box = body.AddComponent<BoxCollider>();
                // A center 1 up and a height of 2 make the box run from the feet to 2 above the
                // body's origin.
                box.center = new Vector3(0f, 1f, 0f);
                box.size = new Vector3(0.8f, 2f, 0.8f);
                var player = all[number] = body.AddComponent<PlayerControllerB>();
                player.actualClientId = (ulong)number;
                player.playerUsername = "Player " + number;
                player.isPlayerControlled = true;
                player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
                player.gameplayCamera.transform.SetParent(body.transform, false);
                // As a child of the body at 1.6 up, the camera follows the body at eye height.
                player.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
                player.movementAudio = body.AddComponent<AudioSource>();
                player.thisController = body.AddComponent<CharacterController>();
                player.quickMenuManager = body.AddComponent<QuickMenuManager>();
            }
            // This machine plays the body whose number is its own id.
            GameNetworkManager.Instance.localPlayerController = all[id];

            var hud = Add<HUDManager>("HUD", typeof(RectTransform));
            var selfRed = new GameObject("SelfRed", typeof(RectTransform), typeof(CanvasGroup));
            selfRed.transform.SetParent(hud.transform, false);
            ((RectTransform)selfRed.transform).sizeDelta = new Vector2(200f, 40f);
            hud.selfRedCanvasGroup = selfRed.GetComponent<CanvasGroup>();
            var weight = new GameObject("WeightCounter", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            weight.transform.SetParent(hud.transform, false);
            weight.font = new TMP_FontAsset { name = "HUDFont" };
            weight.fontSize = 20f;
            hud.weightCounter = weight;

            // The two built-in items get ids 1 and 2 from Count + 1. The items in LethalLib's
            // Items are then copied in with their own ids untouched, so anything registered after
            // this point is missing from this lobby's list.
            var items = ScriptableObject.CreateInstance<AllItemsList>();
            foreach (var name in new[] { "TZP-Inhalant", "Flashlight" })
            {
                var stock = ScriptableObject.CreateInstance<Item>();
                stock.itemName = name;
                stock.itemId = items.itemsList.Count + 1;
                items.itemsList.Add(stock);
            }
            items.itemsList.AddRange(Items.RegisteredItems);

            var round = Add<StartOfRound>("StartOfRound");
            round.allPlayerScripts = all;
            round.allItemsList = items;
            round.playersMask = 1 << PlayersLayer;
            round.collidersAndRoomMaskAndDefault = 1 | 1 << RoomLayer | 1 << 11;
            // A clip one sample long, mono, at 44100 Hz, not streamed.
            round.playerHitGroundSoft = AudioClip.Create("PlayerHitGroundSoft", 1, 1, 44100, false);
            // TimeOfDay only advances while the ship is landed, so its clock stands still until
            // land.
            Add<TimeOfDay>("TimeOfDay");

            // The facility: entrance at the origin, a wall that hides the far nodes from it.
            var rounds = Add<RoundManager>("RoundManager");
            // Six nodes lie along x; the wall at x = 11 leaves those at 4 and 8 on the entrance
            // side and those at 14 to 26 behind it.
            rounds.insideAINodes = new[] { 4f, 8f, 14f, 18f, 22f, 26f }.Select(x => Place("AINode", new Vector3(x, 0f, 0f))).ToArray();
            rounds.spawnedScrapContainer = Place("Scrap", Vector3.zero).transform;
            var wall = Place("Wall", new Vector3(11f, 2f, 0f));
            wall.layer = RoomLayer;
            // The wall is 1 thick, runs from 0 to 4 high around its center at y = 2, and spans z
            // from -15 to 15, past every node.
            wall.AddComponent<BoxCollider>().size = new Vector3(1f, 4f, 30f);
            // The spawn at x = 8 on the entrance side is free; the one behind the wall at x = 18
            // starts with spawnUsed set.
            Place("ScrapSpawn", new Vector3(8f, 0f, 4f)).AddComponent<RandomScrapSpawn>();
            Place("ScrapSpawn", new Vector3(18f, 0f, -4f)).AddComponent<RandomScrapSpawn>().spawnUsed = true;

            // Every lobby starts with all players aboard.
            for (var number = 0; number < players; number++) Move(number, false);
        }

        private T Add<T>(string name, params Type[] types) where T : Component
        {
            // worldPositionStays false makes each child start at the lobby's origin.
            var go = new GameObject(name, types);
            go.transform.SetParent(lobby.transform, false);
            return go.AddComponent<T>();
        }

        private GameObject Place(string name, Vector3 position)
        {
            var go = new GameObject(name);
            // Parented before the position is set, so the given position is a world position
            // whatever the lobby's transform.
            go.transform.SetParent(lobby.transform, false);
            go.transform.position = position;
            return go;
        }

        // The lobby ends: everything in it goes at the end of the next frame.
        public void Quit() => UnityEngine.Object.Destroy(lobby);

        /// <summary>
        /// Only the network stops; the plugin objects and levels from Boot remain.
        /// </summary>
        public void Shutdown() => network.Shutdown();

        // Player P walks into the facility, or back aboard the ship.
        private void Move(int number, bool inside)
        {
            var player = Player(number);
            player.isInsideFactory = inside;
            player.isInHangarShipRoom = !inside;
            player.isInElevator = false;
            // Players line up 1.5 apart along z: player 2 stands at (0, 0, 3) inside or (-60, 0,
            // 3) aboard, and a yaw of 90 turns each one to face +x, toward the nodes.
            player.transform.position = (inside ? Vector3.zero : ShipRoom) + new Vector3(0f, 0f, 1.5f * number);
            player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        }

        // One typed command, already checked by the lobby; p and q are player numbers.
        public void Command(string verb, string argument, int p, int q)
        {
            switch (verb)
            {
                case "land":
                    // Anything but company lands on the moon, and the clock is reset to 0 after
                    // the landing events.
                    Round.currentLevel = argument == "company" ? company : moon;
                    Round.OnShipLandedMiscEvents();
                    TimeOfDay.Instance.normalizedTimeOfDay = 0f;
                    break;
                case "leave":
                    // Both steps run in one command, so the ship is back in its ship phase at
                    // once.
                    Round.ShipLeave();
                    Round.ShipHasLeft();
                    break;
                case "enter":
                case "ship":
                    Move(p, verb == "enter");
                    break;
                case "face":
                    // Only the horizontal offset from p to q is kept, so p turns about the
                    // vertical axis without tilting.
                    var look = Player(q).transform.position - Player(p).transform.position;
                    Player(p).transform.rotation = Quaternion.LookRotation(new Vector3(look.x, 0f, look.z));
                    break;
                case "grab":
                    // Runs on every machine, each one picking the nearest free item in its own
                    // scene.
                    Grab(Player(p));
                    break;
                case "use":
                    // Only the machine whose own player is p activates the item; every other
                    // machine skips the command.
                    if (p != id) break;
                    if (Self.currentlyHeldObjectServer == null) Engine.Print("Nothing in hand.");
                    else Self.currentlyHeldObjectServer.ItemActivate(true, true);
                    break;
                case "status":
                    Status();
                    break;
            }
        }

        private static void Grab(PlayerControllerB player)
        {
            // The free item nearest the player's position, or null if every item is held or there
            // is none.
            var item = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
                .Where(i => i.playerHeldBy == null)
                .OrderBy(i => Vector3.Distance(i.transform.position, player.transform.position))
                .FirstOrDefault();
            // A player who already holds something keeps it, and the found item stays where it is.
            if (item == null || player.currentlyHeldObjectServer != null) return;
            item.playerHeldBy = player;
            // Ownership moves to the holder's client id, and the item then sits 1 up and 0.3
            // forward in the player's own space.
            item.NetworkObject.ChangeOwnership(player.actualClientId);
            item.transform.SetParent(player.transform, false);
            item.transform.localPosition = new Vector3(0f, 1f, 0.3f);
            player.currentlyHeldObjectServer = item;
        }

        // This machine's own player's view.
        private void Status()
        {
            var me = Self;
            // Inside wins over aboard, and a player who is neither counts as outside.
            var where = me.isInsideFactory ? "inside" : me.isInHangarShipRoom ? "aboard" : "outside";
            // True when any active TextMeshProUGUI shows exactly INFECTED.
            var label = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>()
                .Any(text => text.text == "INFECTED" && text.gameObject.activeInHierarchy);
            // A fresh player aboard prints "health 100, aboard, standing, controls free, holding
            // nothing, no label".
            Engine.Print(string.Join(", ",
                me.isPlayerDead ? "dead" : "health " + me.health, where,
                me.isCrouching ? "crouched" : "standing",
                me.disableMoveInput ? "frozen" : "controls free",
                me.currentlyHeldObjectServer == null ? "holding nothing" : "holding " + me.currentlyHeldObjectServer.itemProperties.itemName,
                label ? "INFECTED label shown" : "no label"));
            // Rats are found by the type name Rat and read through reflection because their type
            // is not referenced here; if IsChasing is not a non-public instance bool property,
            // this throws.
            var rats = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.GetType().Name == "Rat").ToArray();
            foreach (var rat in rats)
            {
                var chasing = (bool)rat.GetType().GetProperty("IsChasing", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(rat);
                Engine.Print("RAT at " + rat.transform.position + (chasing ? ", chasing" : ", not chasing"));
            }
            // The null-conditional skips items that have no itemProperties instead of throwing.
            var antidotes = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(i => i.itemProperties?.itemName == "Antidote").ToArray();
            foreach (var item in antidotes)
                Engine.Print("ANTIDOTE " + (item.playerHeldBy != null ? "held by " + item.playerHeldBy.playerUsername : "at " + item.transform.position));
            // The "none" lines follow any rat and antidote lines, so each kind always prints at
            // least one line.
            if (rats.Length == 0) Engine.Print("RATS: none");
            if (antidotes.Length == 0) Engine.Print("ANTIDOTES: none");
        }
    }
}
