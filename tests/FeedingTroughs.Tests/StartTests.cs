/*
 * Checks the plug-in loaded by the shared fixture. The hammer holds 24 station pieces, filling a
 * wolf bowl with E takes the player's 10 raw meat, and a newly spawned tame wolf, hungry from the
 * start, eats one meal of 2 from it.
 */
using System.Linq;
using FeedingTroughs.Core;
using FeedingTroughs.Gameplay;
using UnityEngine;
using Xunit;

namespace FeedingTroughs.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        private readonly GameFixture _game;
        public StartTests(GameFixture game) { _game = game; }

        [Fact]
        public void LoadedPluginRegistersTheStationsAndAHungryWolfEatsOneMeal()
        {
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Equal(24, hammer.m_pieces.Count(p => p.GetComponent<FeedingStation>() != null));

            var at = _game.NewSite();
            var bowl = _game.Place("wolf", Tier.Small, at);
            // The inventory is emptied first so only the given meat can go in.
            _game.Player.GetInventory().RemoveAll();
            _game.Give("RawMeat", 10);
            bowl.Interact(_game.Player, false, false);
            Assert.Equal("RawMeat:10", bowl.Larder.Serialize());

            var wolf = _game.Spawn("Wolf", at + new Vector3(6f, 0f, 0f));
            var tame = wolf.GetComponent<Tameable>();
            Assert.True(tame.IsHungry());
            Assert.True(_game.RunUntil(() => !tame.IsHungry(), 30f));
            Assert.Equal("RawMeat:8", bowl.Larder.Serialize());
            GameFixture.Remove(bowl, wolf);
        }
    }
}
