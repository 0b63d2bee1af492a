/*
 * Loads the mod by binding its settings through ServerSync, applying the Harmony patches from
 * ForgePatches and attaching a watcher that reloads the config file when it changes on disk. Every
 * bound setting except the two client-side ones is synchronized, and LockConfig is registered as
 * the locking entry. Static helpers turn the raw settings into clamped percentages and step sizes
 * for patch code to read. The success model works in risk points: success is 100 minus risk, held
 * between the configured floor and 100.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using ServerSync;
using UnityEngine;

namespace ForgingPotential
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public class ForgingPotentialPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "evrevo.ForgingPotential";
        public const string ModName = "Forging Potential";
        public const string ModVersion = "1.1.0";

        /// <summary>
        /// Keyed by the mod GUID, so UnpatchSelf in OnDestroy removes the patches applied through
        /// this id, including the hand-applied tooltip postfixes.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(ModGUID);

        /// <summary>
        /// Set first in Awake; LogIfEnabled reaches the logger through it and stays silent while it
        /// is null.
        /// </summary>
        internal static ForgingPotentialPlugin Instance;

        private ConfigSync _configSync;
        private ConfigReloadWatcher _watcher;

        public static ConfigEntry<bool> LockConfig;
        public static ConfigEntry<bool> EnableProgressiveForge;

        public static ConfigEntry<float> ForgeRefineStep;
        public static ConfigEntry<float> ForgeRepairStep;
        public static ConfigEntry<float> ForgeSuccessFloor;
        public static ConfigEntry<bool> EnableBossIdolDrops;
        public static ConfigEntry<bool> EnableMobIdolDrops;
        public static ConfigEntry<bool> ShowForgeTooltip;
        public static ConfigEntry<bool> EnableModLogs;

        private void Awake()
        {
            Instance = this;

            try
            {
                // Must exist before any setting is bound, since each BindSynced call registers its
                // entry with this object.
                _configSync = new ConfigSync(ModGUID)
                {
                    DisplayName = ModName,
                    CurrentVersion = ModVersion,
                    MinimumRequiredVersion = ModVersion,
                    ModRequired = false
                };

                LockConfig = BindSynced(
                    _configSync,
                    "1 - General", "Lock configuration", true,
                    "If enabled, the host/server decides values for everyone. Clients receive these values and cannot override them.");

                // As the locking entry, LockConfig's value decides whether the synchronized
                // entries below can be overridden locally.
                _configSync.AddLockingConfigEntry(LockConfig);

                // The trailing false keeps this entry unsynchronized, so each client keeps its own
                // log setting.
                EnableModLogs = BindSynced(
                    _configSync,
                    "1 - General", "Enable mod logs (Client-side)", false,
                    "If enabled, writes the mod's debug/info lines to the BepInEx log.", false);
                // Keyed by ModName, so this switch appears in the file under the mod's own name.
                EnableProgressiveForge = BindSynced(
                    _configSync,
                    "2 - Features", ModName, true,
                    "If enabled, uses the Forging Potential system instead of vanilla.\n" +
                    "- every item starts with 100% chance of success on the Forge of Potential\n" +
                    "- refinement lowers success chance; repair restores it (see amounts below)\n" +
                    "- failing to refine still results in the items destruction");

                // Read through the helpers below, which treat negative values as 0 and clamp the
                // floor into 0..100.
                ForgeRefineStep = BindSynced(
                    _configSync,
                    "2 - Features", "Forge degradation amount (%)", 10f,
                    "[Only used when Forging Potential is ON]\nHow much success chance is lost on an item after a successful refinement.\n");

                ForgeRepairStep = BindSynced(
                    _configSync,
                    "2 - Features", "Forge repair amount (%)", 5f,
                    "[Only used when Forging Potential is ON]\nHow much success chance is restored on an item when repaired.\n");

                ForgeSuccessFloor = BindSynced(
                    _configSync,
                    "2 - Features", "Forge chance minimum (%)", 60f,
                    "[Only used when Forging Potential is ON]\nThe minimum success chance an item can have.");

                EnableBossIdolDrops = BindSynced(
                    _configSync,
                    "2 - Features", "Boss idol drops", true,
                    "If enabled, bosses drop idols corresponding to their biome.");

                EnableMobIdolDrops = BindSynced(
                    _configSync,
                    "2 - Features", "Mob idol drops", true,
                    "If enabled, each biomes toughest monsters have a chance to drop idols.");

                ShowForgeTooltip = BindSynced(
                    _configSync,
                    "2 - Features", "Show tooltips (Client-side)", true,
                    "If enabled, shows forge success chance on items.", false);

                // The tooltip postfix is attached by hand below instead, so it reaches every
                // string-returning GetTooltip overload on ItemData, whatever its parameter list.
                _harmony.PatchAll(typeof(ForgePatches));

                // cross-version GetTooltip postfix
                try
                {
                    // Each declared GetTooltip that returns string gets the same postfix; an
                    // exception here only logs a warning, and the rest of Awake still runs.
                    foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
                    {
                        if (m.Name != "GetTooltip" || m.ReturnType != typeof(string))
                            continue;

                        var postfix = new HarmonyMethod(typeof(ForgePatches), nameof(ForgePatches.ItemData_GetTooltip_Postfix));
                        _harmony.Patch(m, postfix: postfix);
                        LogIfEnabled($"Patched ItemData.GetTooltip ({m.GetParameters().Length} args)");
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"[{ModName}] GetTooltip patch: {ex.Message}");
                }

                // Created after every entry is bound, so Initialize records the write time of the
                // file as just loaded.
                _watcher = gameObject.AddComponent<ConfigReloadWatcher>();
                _watcher.Initialize(Config, _configSync);

                Logger.LogInfo($"[{ModName}] Loaded v{ModVersion}");
            }
            catch (Exception ex)
            {
                // An exception anywhere above stops the remaining steps, so later settings,
                // patches or the watcher may be left unapplied.
                Logger.LogError($"[{ModName}] Awake failed: {ex}");
            }
        }

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
        }

        // ---- validation helpers (call from patches instead of reading ConfigEntry<float>.Value directly) ----

        public static bool IsProgressiveForgeEnabled() => EnableProgressiveForge != null && EnableProgressiveForge.Value;

        /// <summary>Clamped to [floor, 100]. Higher is always better.</summary>
        public static float GetSuccessPercent(float riskPoints)
        {
            // With the feature off, a fixed 65 is returned whatever the risk points.
            if (!IsProgressiveForgeEnabled()) return 65f;
            // The fallback 60 matches the bound default and covers calls before Awake has bound
            // the entry.
            float floor = ForgeSuccessFloor != null ? ForgeSuccessFloor.Value : 60f;
            if (floor < 0f) floor = 0f;
            if (floor > 100f) floor = 100f;
            if (riskPoints < 0f) riskPoints = 0f;
            // Example with floor 60: risk 25 gives 75, risk 55 gives 45 which is raised to 60, and
            // risk -5 is treated as 0 and gives 100.
            float success = 100f - riskPoints;
            if (success < floor) success = floor;
            if (success > 100f) success = 100f;
            return success;
        }

        /// <summary>Max allowed RiskPoints such that success never drops below floor.</summary>
        public static float GetMaxRiskPoints()
        {
            // Uses the same clamped floor as GetSuccessPercent, so risk above this value cannot
            // lower success further: floor 60 gives 40, floor 150 clamps to 100 and gives 0.
            float floor = ForgeSuccessFloor != null ? ForgeSuccessFloor.Value : 60f;
            if (floor < 0f) floor = 0f;
            if (floor > 100f) floor = 100f;
            float max = 100f - floor;
            return max < 0f ? 0f : max;
        }

        /// <summary>
        /// Both step getters fall back to the bound defaults, 10 and 5, when the entry is null, and
        /// return 0 for negative settings.
        /// </summary>
        public static float GetRefineStep()
        {
            float v = ForgeRefineStep != null ? ForgeRefineStep.Value : 10f;
            return v < 0f ? 0f : v;
        }

        public static float GetRepairStep()
        {
            float v = ForgeRepairStep != null ? ForgeRepairStep.Value : 5f;
            return v < 0f ? 0f : v;
        }

        // ---------- config binding helpers ----------
        internal ConfigEntry<T> BindSynced<T>(ConfigSync configSync, string group, string name, T value, string description, bool synchronizedSetting = true)
        {
            // Wraps the plain text in a ConfigDescription and forwards to the overload below.
            return BindSynced(configSync, group, name, value, new ConfigDescription(description), synchronizedSetting);
        }

        internal ConfigEntry<T> BindSynced<T>(ConfigSync configSync, string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            // Binds in the plugin's own config file, then registers the entry with configSync;
            // SynchronizedConfig false keeps the value per client.
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, description);
            SyncedConfigEntry<T> syncedConfigEntry = configSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;
            return configEntry;
        }

        internal static void LogIfEnabled(string msg)
        {
            // Returns quietly before Awake or when logging is off, so callers need no checks.
            if (Instance == null) return;
            if (EnableModLogs == null || !EnableModLogs.Value) return;
            Instance.Logger.LogInfo($"[{ModName}] {msg}");
        }
    }

    // notices when the config file changed on disk and reloads it
    internal sealed class ConfigReloadWatcher : MonoBehaviour
    {
        /// <summary>
        /// Counted in unscaled time, so pausing or a changed time scale does not delay the check.
        /// </summary>
        const float PollIntervalSeconds = 30f;
        private ConfigFile _config;
        private ConfigSync _configSync;
        private string _path;
        private DateTime _lastWriteUtc;
        private float _pollElapsed;

        internal void Initialize(ConfigFile config, ConfigSync configSync)
        {
            _config = config;
            _configSync = configSync;
            _path = config.ConfigFilePath;
            // Taking the current write time as the baseline keeps the file as loaded at startup
            // from triggering a reload.
            _lastWriteUtc = ReadWriteTime();
            _pollElapsed = 0f;
        }

        private void Update()
        {
            _pollElapsed += Time.unscaledDeltaTime;
            if (_pollElapsed < PollIntervalSeconds) return;
            _pollElapsed = 0f;
            PollFile();
        }

        private void PollFile()
        {
            // Missing paths or files are skipped without changing the baseline, so a file that
            // reappears is compared against the last time seen.
            if (_config == null || string.IsNullOrEmpty(_path) || !File.Exists(_path)) return;
            DateTime w = ReadWriteTime();
            // Only a strictly newer write time counts; a read failure yields DateTime.MinValue and
            // is ignored.
            if (w <= _lastWriteUtc) return;
            // Recorded before the source-of-truth check, so a change seen while not the source of
            // truth is not reloaded later unless the file is written again.
            _lastWriteUtc = w;
            // Only an instance that is the source of truth reloads from disk; the others skip the
            // reload.
            if (_configSync != null && !_configSync.IsSourceOfTruth) return;
            _config.Reload();
            ForgingPotentialPlugin.LogIfEnabled("Config file changed on disk — reloaded.");
        }

        private DateTime ReadWriteTime()
        {
            try
            {
                return File.GetLastWriteTimeUtc(_path);
            }
            catch { return DateTime.MinValue; }
        }
    }
}
