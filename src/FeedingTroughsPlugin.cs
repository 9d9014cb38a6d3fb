using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FeedingTroughs.Dev;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FeedingTroughs
{
    /// <summary>
    /// Every connecting player needs this mod, with a version matching at least up to the minor
    /// number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("zap.starbornbreeding", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class FeedingTroughsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zap.feedingtroughs";
        public const string PluginName = "FeedingTroughs";
        public const string PluginVersion = "1.1.0";

        private Harmony _harmony;

        public static FeedingTroughsPlugin Instance { get; private set; }
        public static string PluginDir { get; private set; }
        public static ManualLogSource Log { get; private set; }

        // Loose asset file in the "Assets" folder next to the plugin dll.
        public static string AssetPath(string fileName) =>
            Path.Combine(PluginDir ?? "", "Assets", fileName);

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // AssetPath reads PluginDir, so before this line it resolves paths under a relative
            // "Assets" folder.
            PluginDir = Path.GetDirectoryName(Info.Location);

            // The settings file's name differs from the original mod's, so
            // without this the bindings below would create a brand-new file
            // filled with defaults while the existing file is left untouched.
            // An older file is only looked for when ours did not exist yet.
            bool firstRun = !File.Exists(Config.ConfigFilePath);
            // Binding fills Config.Keys, which TakeOverOldConfig compares the old file against, so
            // it must come first.
            Cfg.Bind(Config);
            if (firstRun)
                TakeOverOldConfig();

            Lang.Register();

            Pieces.Init();

            // Patches are registered under the plugin GUID, so UnpatchSelf in OnDestroy removes
            // only this plugin's patches.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(FeedingTroughsPlugin).Assembly);

            SelfTest.TryStart(gameObject);
        }

        // Adopts another "*.feedingtroughs.cfg" settings file from the config
        // folder when at least 80 % of its keys match ours, so that upgrading
        // the mod does not silently reset the settings to the defaults. A file
        // sharing too few keys is left alone. The adopted file is removed
        // afterwards, so the takeover happens at most once.
        private void TakeOverOldConfig()
        {
            try
            {
                string ownPath = Config.ConfigFilePath;
                var ownKeys = new System.Collections.Generic.HashSet<string>();
                foreach (var d in Config.Keys)
                    ownKeys.Add(d.Key);

                // Our own file matches this pattern too, hence the path check below.
                foreach (string candidate in Directory.GetFiles(
                    BepInEx.Paths.ConfigPath, "*." + PluginName.ToLowerInvariant() + ".cfg"))
                {
                    if (string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(ownPath),
                        StringComparison.OrdinalIgnoreCase))
                        continue;

                    int matched = 0, total = 0;
                    foreach (string line in File.ReadAllLines(candidate))
                    {
                        int eq = line.IndexOf('=');
                        // Only "key = value" lines count. Comments, section headers and lines with
                        // no key before '=' are skipped.
                        if (line.StartsWith("#") || line.StartsWith("[") || eq <= 0)
                            continue;
                        total++;
                        if (ownKeys.Contains(line.Substring(0, eq).Trim()))
                            matched++;
                    }
                    // This is the 80 % rule in integer form: 8 of 10 keys passes, 7 of 10 does
                    // not. A file with no keys is never adopted.
                    if (total == 0 || matched * 10 < total * 8)
                        continue;

                    // This overwrites the file that binding just wrote with defaults. Reload then
                    // loads the old values into the bound entries.
                    File.Copy(candidate, ownPath, true);
                    Config.Reload();
                    Config.Save();
                    File.Delete(candidate);
                    Log.LogInfo("Settings taken over from " + Path.GetFileName(candidate));
                    // Only the first qualifying file is taken, and Directory.GetFiles gives no
                    // defined order.
                    return;
                }
            }
            catch (Exception e)
            {
                // On any failure the defaults from binding stay in place, and loading goes on.
                Log.LogWarning("Could not take over the older settings file: " + e.Message);
            }
        }

        private void OnDestroy()
        {
            // _harmony is still null if Awake threw before creating it.
            _harmony?.UnpatchSelf();
        }
    }
}
