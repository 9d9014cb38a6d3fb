/*
 * Checks settings in the shared game. The older file seeded by GameFixture must be taken over and
 * deleted, and the file that matches less must stay. Recipe and crafting station values must reach
 * the piece prefab at world start and on each change. Server sync must skip client-only keys, and
 * moving an animal between herd lists must change where it eats. Changed values are reset in
 * finally blocks, since the game outlives each test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using FeedingTroughs.Core;
using FeedingTroughs.Gameplay;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace FeedingTroughs.Tests
{
    [Collection("Game")]
    public class SettingsTests
    {
        private readonly GameFixture _game;
        public SettingsTests(GameFixture game) { _game = game; }

        /// <summary>
        /// The small wolf bowl's prefab Piece, which the recipe and station settings write to.
        /// </summary>
        private static Piece WolfBowl => ZNetScene.instance.GetPrefab(Herd.Get("wolf").Prefab(Tier.Small)).GetComponent<Piece>();
        private static string Cost(Piece p) => string.Join(",", p.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
        private static string Station(Piece p) => p.m_craftingStation != null ? p.m_craftingStation.name : "nothing";

        [Fact]
        public void OlderSettingsFileMatchingEnoughIsTakenOverOnFirstRun()
        {
            // 9 is the ReachAfterFilling value from the seeded older file.
            Assert.Equal(9f, Cfg.ReachAfterFilling.Value);
            Assert.False(File.Exists(Path.Combine(_game.ConfigDir, "old.feedingtroughs.cfg")));
            Assert.Contains("ReachAfterFilling = 9", File.ReadAllText(FeedingTroughsPlugin.Instance.Config.ConfigFilePath));
            Assert.Contains("Settings taken over from old.feedingtroughs.cfg", _game.Log);
        }

        [Fact]
        public void SettingsFileMatchingLessIsLeftAlone()
        {
            Assert.True(File.Exists(Path.Combine(_game.ConfigDir, "other.feedingtroughs.cfg")));
            // The other file's ShowReach = false was not applied.
            Assert.True(Cfg.ShowReach.Value);
        }

        [Fact]
        public void RecipesAndStationApplyOnWorldStartAndOnChange()
        {
            var piece = WolfBowl;
            // Clears the cost, then starts the world again to see world start put the recipe back.
            piece.m_resources = new Piece.Requirement[0];
            Object.DestroyImmediate(Game.instance.gameObject);
            VanillaContent.StartWorld();
            Engine.Step();
            Assert.Equal("FineWood:6,IronNails:4", Cost(piece));

            var recipe = Herd.Get("wolf").Recipes[0];
            try
            {
                recipe.Value = "Stone:3,Flint:2";
                Assert.Equal("Stone:3,Flint:2", Cost(piece));
                recipe.Value = "Stone:1,Unobtainium:2";
                // The unknown item is dropped with a log line, and the rest of the recipe is kept.
                Assert.Equal("Stone:1", Cost(piece));
                Assert.Contains(_game.Log, l => l.Contains("unknown item 'Unobtainium'"));
                // With no valid entry at all, the default recipe of FineWood 6 and IronNails 4
                // applies.
                recipe.Value = "FineWod=10";
                Assert.Equal("FineWood:6,IronNails:4", Cost(piece));
                Assert.Contains(_game.Log, l => l.Contains("No valid entry in the recipe of piece_ft_wolf_small"));

                // An empty station value means the piece needs no station.
                Cfg.Station.Value = "";
                Assert.Equal("nothing", Station(piece));
                Cfg.Station.Value = "piece_stonecutter";
                Assert.Equal("piece_stonecutter", Station(piece));
                Cfg.Station.Value = "piece_forge";
                // An unknown station keeps the one set before it and logs the name.
                Assert.Equal("piece_stonecutter", Station(piece));
                Assert.Contains(_game.Log, l => l.Contains("unknown crafting station 'piece_forge'"));
            }
            finally
            {
                recipe.Value = (string)recipe.DefaultValue;
                Cfg.Station.Value = (string)Cfg.Station.DefaultValue;
            }
            Assert.Equal("piece_workbench", Station(piece));
        }

        [Fact]
        public void ServerSyncAppliesAdminValuesOnly()
        {
            var recipe = Herd.Get("wolf").Recipes[0];
            try
            {
                // The server sends a recipe value and a client-side display value; only the recipe
                // is applied, and ShowFoodInTrough stays true.
                SynchronizationManager.ReceiveServerConfig(FeedingTroughsPlugin.PluginGuid, new Dictionary<ConfigDefinition, string>
                {
                    [recipe.Definition] = "Stone:2",
                    [Cfg.ShowFoodInTrough.Definition] = "false",
                });
                Assert.Equal("Stone:2", Cost(WolfBowl));
                Assert.True(Cfg.ShowFoodInTrough.Value);
            }
            finally { recipe.Value = (string)recipe.DefaultValue; }
        }

        [Fact]
        public void AnimalMovedIntoAnotherHerdEatsAtThatHerdsStations()
        {
            var boars = Herd.Get("boar").Animals;
            var wolves = Herd.Get("wolf").Animals;
            var at = _game.NewSite();
            var bowl = _game.Place("wolf", Tier.Small, at);
            var boar = _game.Spawn("Boar", at + new Vector3(4f, 0f, 0f));
            try
            {
                // "Boar_piggy" no longer matches Boar, and Boar is added to the wolves' list.
                boars.Value = "Boar_piggy";
                wolves.Value = wolves.DefaultValue + ",Boar";
                Assert.Same(Herd.Get("wolf"), Diet.Get("Boar").Herd);
                bowl.GetComponent<ZNetView>().GetZDO().Set(FeedingStation.ZKey, "Carrot:4");
                Engine.Step();
                // The hover counts the boar as a hungry eater of this bowl and does not send it to
                // another herd.
                Assert.Contains("Nearby: Boar <color=#ffd36b>(1 hungry)", bowl.GetHoverText());
                Assert.DoesNotContain("eats at", bowl.GetHoverText());
                Assert.True(_game.RunUntil(() => !boar.GetComponent<Tameable>().IsHungry(), 30f));
                // One meal took 2 of the 4 carrots.
                Assert.Equal("Carrot:2", bowl.Larder.Serialize());
            }
            finally
            {
                boars.Value = (string)boars.DefaultValue;
                wolves.Value = (string)wolves.DefaultValue;
                GameFixture.Remove(bowl, boar);
            }
            // After the reset Boar belongs to the boar herd again.
            Assert.Same(Herd.Get("boar"), Diet.Get("Boar").Herd);
        }
    }
}
