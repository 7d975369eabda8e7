/*
 * Runs several player machines side by side in one process and drives them in lockstep. The
 * constructor gives each player a MachineContext and loads a separate Example.dll into it. It then
 * creates that copy's Machine with send and receive delegates over shared inbox lists, binds its
 * methods into a MachineHandle, boots every machine and hosts. Run strips and checks a typed
 * command, hands it to every machine in player order and advances frames with Tick. All machines
 * print through the one Print, so Lines holds everyone's output interleaved in the order it was
 * produced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Example
{
    // A lobby of N players, each on a machine of its own: its own AssemblyLoadContext with its own
    // copy of the stand-ins, the plugin and Machine, so every machine has its own statics. This
    // side touches no stand-in type; the wire between machines carries only ids, names and bytes.
    public sealed class Lobby : IDisposable
    {
        /// <summary>
        /// Length of every frame handed to the machines; wait divides by it, so "wait 1" runs 20
        /// frames.
        /// </summary>
        public const float FrameSeconds = 0.05f;

        /// <summary>
        /// Holds every machine's output and the lobby's own error lines, in the order they were
        /// printed.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        private readonly Action<string> output;
        private readonly MachineHandle[] machines;
        /// <summary>
        /// One list per player of (sender id, message name, bytes); other machines' send appends to
        /// it, and the owner's receive empties it.
        /// </summary>
        private readonly List<(ulong, string, byte[])>[] inboxes;
        /// <summary>
        /// Set by host and cleared by quit; Check lets host through only while it is false, and
        /// every other command only while it is true.
        /// </summary>
        private bool running;

        /// <summary>
        /// Delegates bound to one machine's methods, so this side can call a Machine from another
        /// load context without naming its type, which differs per context.
        /// </summary>
        private sealed class MachineHandle
        {
            internal Action Boot, Host, Quit, Shutdown;
            internal Action<float> Frame;
            internal Action<string, string, int, int> Command;
        }

        // Only the stand-ins, the plugin and this program are the machine's own; Harmony and the
        // framework are shared.
        private sealed class MachineContext : AssemblyLoadContext
        {
            private readonly string folder;

            internal MachineContext(string folder) : base(isCollectible: false) => this.folder = folder;

            /// <summary>
            /// Returning null hands every other assembly to the default context, where it is loaded
            /// once and shared. A matching name is loaded again from folder by each context, which
            /// is what gives each machine separate statics.
            /// </summary>
            protected override Assembly Load(AssemblyName name) =>
                name.Name == "Stubs" || name.Name == "Infected" || name.Name == "Example"
                    ? LoadFromAssemblyPath(Path.Combine(folder, name.Name + ".dll"))
                    : null;
        }

        /// <summary>
        /// folder goes to every machine unchanged, and the binaries come from the directory this
        /// assembly was loaded from; with players at 0 nothing is built and only running gets set.
        /// </summary>
        public Lobby(int players, string folder, Action<string> output = null)
        {
            this.output = output;
            var binaries = Path.GetDirectoryName(typeof(Lobby).Assembly.Location);
            inboxes = Enumerable.Range(0, players).Select(_ => new List<(ulong, string, byte[])>()).ToArray();
            machines = new MachineHandle[players];
            for (var id = 0; id < players; id++)
            {
                // Per-iteration copies for the lambdas: a for loop's variable is one shared
                // variable, so capturing id directly would make every machine send as the last id.
                var from = (ulong)id;
                var inbox = inboxes[id];
                Action<ulong, string, byte[]> send = (to, name, data) =>
                {
                    // A message to an id outside 0..players-1 is dropped without a word; a valid
                    // one is appended at once and arrives on the receiver's next receive call,
                    // whenever that falls.
                    if (to < (ulong)players) inboxes[to].Add((from, name, data));
                };
                Func<(ulong, string, byte[])[]> receive = () =>
                {
                    // Takes a snapshot, then empties the list, so anything sent after this call
                    // waits for the next one.
                    var arrived = inbox.ToArray();
                    inbox.Clear();
                    return arrived;
                };
                var context = new MachineContext(binaries);
                // Loading through the context gives this player its own Example.dll and so its own
                // Machine type.
                var type = context.LoadFromAssemblyPath(Path.Combine(binaries, "Example.dll")).GetType("Example.Machine");
                // The arguments must match Machine's constructor in order and type, or
                // CreateInstance throws; every machine gets the same Print, which is why all
                // output lands in lines.
                var machine = Activator.CreateInstance(type, id, players, folder, (Action<string>)Print, send, receive);
                machines[id] = new MachineHandle
                {
                    Boot = Bind<Action>(machine, "Boot"),
                    Host = Bind<Action>(machine, "Host"),
                    Quit = Bind<Action>(machine, "Quit"),
                    Shutdown = Bind<Action>(machine, "Shutdown"),
                    Frame = Bind<Action<float>>(machine, "Frame"),
                    Command = Bind<Action<string, string, int, int>>(machine, "Command"),
                };
            }
            // Every machine boots before any hosts, so all plugins and NetworkManagers exist
            // before the first Connect.
            foreach (var machine in machines) machine.Boot();
            Run("host");
        }

        /// <summary>
        /// Binds an instance method by name to the delegate type; a missing name or a mismatched
        /// signature throws here in the constructor rather than on first use.
        /// </summary>
        private static T Bind<T>(object target, string method) where T : Delegate =>
            (T)Delegate.CreateDelegate(typeof(T), target, method);

        public IReadOnlyList<string> Lines => lines;

        private void Print(string line)
        {
            lines.Add(line);
            output?.Invoke(line);
        }

        // One frame on every machine, host first.
        private void Tick()
        {
            foreach (var machine in machines) machine.Frame(FrameSeconds);
        }

        // Runs one typed command on every machine; a wrong one prints a line and changes nothing.
        public void Run(string command)
        {
            // Text after the first '#' is dropped, and a null separator splits on any whitespace:
            // "face 0 1  # look" gives face, 0, 1, and a blank or comment-only line does nothing.
            var words = command.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            var error = Check(words, out var p, out var q);
            if (error != null)
            {
                Print("error: " + error);
                return;
            }
            switch (words[0])
            {
                case "wait":
                    // Seconds are rounded to whole frames: 0.12 gives 2.4 and so 2 frames, and
                    // 0.02 gives 0.4 and runs none.
                    var frames = (int)Math.Round(double.Parse(words[1], CultureInfo.InvariantCulture) / FrameSeconds);
                    for (var i = 0; i < frames; i++) Tick();
                    return;
                case "host":
                    // running is set before the machines host, and one frame follows so each
                    // machine runs once in its new lobby.
                    running = true;
                    foreach (var machine in machines) machine.Host();
                    Tick();
                    return;
                case "quit":
                    // Quit only marks each lobby for destruction; the Tick carries it out, and
                    // only after that are the networks shut down and running cleared.
                    foreach (var machine in machines) machine.Quit();
                    Tick();
                    foreach (var machine in machines) machine.Shutdown();
                    running = false;
                    return;
            }
            // Every machine gets the same words and applies them to its own copy of the game; the
            // raw second word goes along too, so "enter 2" passes argument "2" as well as p = 2.
            foreach (var machine in machines) machine.Command(words[0], words.ElementAtOrDefault(1), p, q);
            // status only reads state, so it advances no frame.
            if (words[0] != "status") Tick();
        }

        // Each command and how many player numbers it takes.
        private static readonly Dictionary<string, int> PlayerNumbers = new Dictionary<string, int>
        {
            ["land"] = 0, ["leave"] = 0, ["status"] = 0, ["quit"] = 0, ["host"] = 0, ["wait"] = 0,
            ["enter"] = 1, ["ship"] = 1, ["grab"] = 1, ["use"] = 1, ["face"] = 2,
        };

        private string Check(string[] words, out int p, out int q)
        {
            p = q = -1;
            // The table also lists wait, host and quit, so they pass this lookup before Run
            // handles them separately.
            if (!PlayerNumbers.TryGetValue(words[0], out var count))
                return "no such command: " + words[0];
            // So "status" typed before "host" prints "no lobby is running; type host".
            if (words[0] == "host" ? running : !running)
                return running ? "a lobby is already running" : "no lobby is running; type host";
            // Exactly one non-negative number in invariant culture; NumberStyles.Float also
            // accepts "1e-1", which means 0.1 seconds.
            if (words[0] == "wait")
                return words.Length == 2 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s >= 0
                    ? null : "wait takes a number of seconds";
            if (words[0] == "land" && words.Length > 1 && words[1] != "company")
                return "land takes nothing or company";
            // Only too few words are refused and extras are ignored, so "grab 1 2" grabs for
            // player 1.
            if (words.Length - 1 < count)
                return words[0] + " takes " + count + " player number" + (count > 1 ? "s" : "");
            var numbers = new int[count];
            // With 4 players, "face 0 4" fails here with "no such player: 4".
            for (var i = 0; i < count; i++)
                if (!int.TryParse(words[i + 1], out numbers[i]) || numbers[i] < 0 || numbers[i] >= machines.Length)
                    return "no such player: " + words[i + 1];
            p = count > 0 ? numbers[0] : -1;
            q = count > 1 ? numbers[1] : -1;
            return null;
        }

        public void Dispose()
        {
            // Does nothing unless a lobby is running; the load contexts are not collectible and
            // stay loaded either way.
            if (running) Run("quit");
        }
    }
}
