using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using FeedingTroughs;
using FeedingTroughs.Gameplay;
using UnityEngine;
using Xunit;

namespace FeedingTroughs.Tests
{
    // One game for all tests, loaded as the example loads it: BepInEx's chainloader with Jotunn, Starborn Breeding
    // and the plug-in, then the game's content, the world and the local player. An older settings file waits in
    // the config folder for the takeover, and one that matches too little beside it.
    public sealed class GameFixture : ILogListener
    {
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// A fresh folder for each run, so config files left by earlier runs play no part.
        /// </summary>
        public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "ft-tests-" + Guid.NewGuid().ToString("N"));
        private static int _site;

        public GameFixture()
        {
            // The listener is added before loading so the plug-in's start-up log lines, such as
            // the takeover message, are kept.
            Logger.Listeners.Add(this);
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(Path.Combine(ConfigDir, "old.feedingtroughs.cfg"), OldSettings);
            // This file shares only ShowReach with the plug-in's settings; A, B and C are no keys
            // of it.
            File.WriteAllText(Path.Combine(ConfigDir, "other.feedingtroughs.cfg"), "[X]\nShowReach = false\nA = 1\nB = 2\nC = 3\n");
            Chainloader.Load(ConfigDir, typeof(Jotunn.Main), typeof(FeedingTroughsPlugin), typeof(StarbornBreeding.StarbornBreedingPlugin));
            VanillaContent.Load();
            VanillaContent.StartWorld();
            // One frame so the world started above has run before any test.
            Engine.Step();
        }

        public void LogEvent(object sender, LogEventArgs e) => Log.Add(e.Data?.ToString());

        // The keys of this version under the older file's name, ReachAfterFilling changed and one key of its own.
        private static string OldSettings =>
            string.Join("\n", new[]
            {
                "[01 - General]", "Station = piece_workbench", "TameAnimalsEatFromGround = Always", "WildAnimalsEatFromStations = false",
                "[02 - Sizes]", "SmallCapacity = 20", "MediumCapacity = 40", "LargeCapacity = 80", "SmallReach = 12", "MediumReach = 16", "LargeReach = 22",
                "[11 - Client]", "ShowFoodInStation = true", "ShowReach = true", "ReachAfterFilling = 9", "RetiredKey = 1",
            });

        public Player Player => Player.m_localPlayer;

        // A place of its own for each test, far from the others.
        public Vector3 NewSite() => new Vector3(++_site * 300f, 0f, 0f);

        public FeedingStation Place(string herd, Core.Tier tier, Vector3 at) =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(Herd.Get(herd).Prefab(tier)), at, Quaternion.identity)
                .GetComponent<FeedingStation>();

        public Character Spawn(string prefab, Vector3 at, bool tame = true)
        {
            var c = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();
            c.SetTamed(tame);
            return c;
        }

        public void Give(string item, int n) => Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), n);

        // Runs frames until the condition holds or the game time is up; true when it held.
        public bool RunUntil(Func<bool> done, float seconds)
        {
            // Game time moves in 0.05 s frames. The condition is checked before each frame and
            // once more after the last.
            for (float t = 0f; t < seconds; t += 0.05f)
            {
                if (done()) return true;
                Engine.Step(0.05f);
            }
            return done();
        }

        public static void Remove(params Component[] things)
        {
            // Null entries and objects already destroyed are skipped. One frame afterwards lets
            // the destruction take effect before the next test.
            foreach (var c in things) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            Engine.Step();
        }
    }

    /// <summary>
    /// Every test class in this collection shares the one GameFixture, and xUnit never runs them in
    /// parallel.
    /// </summary>
    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
