/*
 * Acts as the BepInEx entry point for the mod. Awake caches the logger and binds every setting
 * into static ConfigEntry fields that the rest of the mod reads through .Value. After that it
 * registers the Infection, Rats and Antidote network handlers and applies all Harmony patches in
 * the assembly. Binding comes first so the static entries are already set before any handler or
 * patched method can read them.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Infected
{
    /// <summary>
    /// The plugin attribute reuses the constants below, so the GUID here matches the Harmony ID
    /// created in Awake.
    /// </summary>
    [BepInPlugin(Guid, PluginName, Version)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This also serves as the Harmony instance ID, so every patch applied in Awake is grouped
        /// under this string.
        /// </summary>
        public const string Guid = "taldador.infected";
        public const string PluginName = "Infected";
        public const string Version = "1.4.0";

        /// <summary>
        /// This is assigned from the BepInEx logger in Awake and is null until then.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// These entries are filled once in Awake and read live through .Value, so an edit to the
        /// config file shows up wherever a value is read next. Some readers clamp values, for
        /// example the rat interval is held to a minimum of 5 seconds and bite damage to at least
        /// 0.
        /// </summary>
        internal static ConfigEntry<int> RatsPerDay;
        internal static ConfigEntry<int> MaxRatsAtOnce;
        internal static ConfigEntry<float> RatIntervalMin;
        internal static ConfigEntry<float> RatIntervalMax;
        internal static ConfigEntry<float> RatDetectionRange;
        internal static ConfigEntry<int> MaxBitesPerDay;
        internal static ConfigEntry<float> InfectionChance;
        internal static ConfigEntry<int> BiteDamage;
        internal static ConfigEntry<float> TripIntervalMin;
        internal static ConfigEntry<float> TripIntervalMax;
        internal static ConfigEntry<float> TripDuration;
        internal static ConfigEntry<bool> DropItemOnTrip;
        internal static ConfigEntry<bool> SpreadOnTakeoff;
        internal static ConfigEntry<bool> CompanyPurge;
        internal static ConfigEntry<float> AntidoteSpawnHour;
        internal static ConfigEntry<bool> AnnounceAntidote;

        private void Awake()
        {
            Log = Logger;

            // Config.Bind returns the existing value from the config file when one is present, and
            // otherwise writes the default shown here.
            RatsPerDay = Config.Bind("Rats", "RatsPerDay", 4,
                "How many rats come for each player per day while they're inside the facility. The host runs the rats, so only the host's Rats settings matter (except BiteDamage, which is the bitten player's).");
            MaxRatsAtOnce = Config.Bind("Rats", "MaxAtOnce", 1,
                "Most rats that can be sent after one player at the same time.");
            RatIntervalMin = Config.Bind("Rats", "MinSecondsBetween", 40f,
                "Shortest wait between rats while a player is inside.");
            RatIntervalMax = Config.Bind("Rats", "MaxSecondsBetween", 110f,
                "Longest wait between rats while a player is inside.");
            RatDetectionRange = Config.Bind("Rats", "DetectionRange", 10f,
                "How close a rat has to be, with line of sight, before it starts chasing you.");
            MaxBitesPerDay = Config.Bind("Rats", "MaxBitesPerDay", 1,
                "How many bites the rats get per day across the whole crew. Once they're used up, the rats scatter and no more come until the next landing.");
            InfectionChance = Config.Bind("Rats", "InfectionChance", 0.4f,
                "Chance (0 to 1) that a bite infects. 0.4 = 40%. A bite always does damage either way.");
            BiteDamage = Config.Bind("Rats", "BiteDamage", 2,
                "Damage a rat bite deals (players have 100 health).");

            TripIntervalMin = Config.Bind("Infection", "MinSecondsBetweenTrips", 30f,
                "Shortest wait between trips for an infected player.");
            TripIntervalMax = Config.Bind("Infection", "MaxSecondsBetweenTrips", 90f,
                "Longest wait between trips for an infected player.");
            TripDuration = Config.Bind("Infection", "TripSeconds", 1.5f,
                "How long a trip leaves the infected player on their knees, unable to move.");
            DropItemOnTrip = Config.Bind("Infection", "DropItemOnTrip", false,
                "Infected players drop whatever they're holding when they trip.");
            SpreadOnTakeoff = Config.Bind("Infection", "SpreadOnTakeoff", true,
                "When the ship takes off with an infected player aboard, one random uninfected player aboard catches it. Only the host's setting matters.");
            CompanyPurge = Config.Bind("Infection", "CompanyPurge", true,
                "If anyone alive is infected when the ship lands at the Company, the Company kills the whole crew. Only the host's setting matters.");
            AntidoteSpawnHour = Config.Bind("Antidote", "SpawnHour", 17f,
                "In-game hour (24-hour clock) after which the day's one antidote appears in the facility. 17 = 5 PM. Only the host's setting matters.");
            AnnounceAntidote = Config.Bind("Antidote", "Announce", true,
                "Tell everyone when the antidote has been dropped in the facility (not where).");

            // Message handlers are registered before patching, so they are in place by the time
            // patched game code can start sending or receiving.
            Infection.RegisterMessages();
            Rats.RegisterMessages();
            Antidote.Register();

            var harmony = new Harmony(Guid);
            // PatchAll applies every Harmony patch class found in this assembly.
            harmony.PatchAll();

            Log.LogInfo(PluginName + " " + Version + " loaded.");
        }
    }
}
