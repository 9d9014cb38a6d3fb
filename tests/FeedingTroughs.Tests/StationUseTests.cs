/*
 * Checks what a player meets at a station: filling with E and Shift + E and the messages for each
 * case, hotbar items, food spilled when it does not fit, hover text in English and German, the
 * reach ring, tearing down, and filling a station another peer holds. Each test empties the
 * inventory before giving what it needs; Said is the last message shown to the player, Carried and
 * OnGround count stacks of a prefab.
 */
using System.Linq;
using FeedingTroughs.Core;
using FeedingTroughs.Gameplay;
using UnityEngine;
using Xunit;

namespace FeedingTroughs.Tests
{
    [Collection("Game")]
    public class StationUseTests
    {
        private readonly GameFixture _game;
        public StationUseTests(GameFixture game) { _game = game; }

        private Player P => _game.Player;
        private string Said => P.m_messages.Last();
        private int Carried(string prefab) => P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>
        /// Sums the stacks of one prefab lying within a ground distance of a point.
        /// </summary>
        private static int OnGround(string prefab, Vector3 near, float within) =>
            Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => Utils.GetPrefabName(d.gameObject) == prefab && Utils.DistanceXZ(d.transform.position, near) < within)
                .Sum(d => d.m_itemData.m_stack);

        [Fact]
        public void FillWithETakesRawFoodUpToTheSpaceAndSaysWhenFull()
        {
            var bowl = _game.Place("wolf", Tier.Small, _game.NewSite());
            P.GetInventory().RemoveAll();
            _game.Give("RawMeat", 15);
            _game.Give("DeerMeat", 10);
            _game.Give("Sausages", 3);
            _game.Give("Barley", 5);
            bowl.Interact(P, false, false);
            // Capacity 20: all 15 RawMeat, then 5 of the 10 DeerMeat; E leaves the cooked
            // Sausages, and wolves do not eat Barley.
            Assert.Equal("RawMeat:15;DeerMeat:5", bowl.Larder.Serialize());
            Assert.Equal("Put in: 15 Boar meat, 5 Deer meat (20/20)", Said);
            Assert.Equal(5, Carried("DeerMeat"));
            Assert.Equal(3, Carried("Sausages"));
            bowl.Interact(P, false, false);
            // A second E on a full bowl only reports that it is full.
            Assert.Equal("The Wolf Bowl is full.", Said);
            GameFixture.Remove(bowl);
        }

        [Fact]
        public void PreparedFoodGoesInWithAltAndTheMessagesNameKeyAndHerd()
        {
            var bowl = _game.Place("wolf", Tier.Small, _game.NewSite());
            P.GetInventory().RemoveAll();
            _game.Give("Barley", 5);
            bowl.Interact(P, false, false);
            Assert.Equal("You carry nothing wolves and Wolfborn eat.", Said);
            _game.Give("Sausages", 3);
            bowl.Interact(P, false, false);
            // Sausages count only with Shift + E, so E leaves the larder empty.
            Assert.Equal("You only carry cooked food for this – it goes in with Shift + E.", Said);
            Assert.True(bowl.Larder.IsEmpty);
            bowl.Interact(P, false, true);
            Assert.Equal("Sausages:3", bowl.Larder.Serialize());
            GameFixture.Remove(bowl);
        }

        [Fact]
        public void WhatDoesNotFitSpillsBesideAndUnknownItemsAreSkipped()
        {
            var at = _game.NewSite();
            var silo = _game.Place("hen", Tier.Large, at);
            var nview = silo.GetComponent<ZNetView>();
            // One short of capacity, so of the 5 Barley sent 1 goes in and 4 spill.
            nview.GetZDO().Set(FeedingStation.ZKey, "Barley:" + (silo.Capacity - 1));
            // Calls the add RPC directly with an unknown item, which is skipped.
            nview.InvokeRPC("FT_Add", "NoSuchModFood:3;Barley:5");
            Assert.Equal("Barley:" + silo.Capacity, silo.Larder.Serialize());
            Assert.Equal(4, OnGround("Barley", at, 4f));
            // Nothing lies within 0.26 m of the centre, so the spill lands beside the station and
            // not on it.
            Assert.Equal(0, OnGround("Barley", at, 0.26f));
            GameFixture.Remove(silo);
        }

        [Fact]
        public void HotbarItemOfTheHerdGoesInOtherHerdsFoodIsRefusedOthersAreNotHandled()
        {
            var bowl = _game.Place("wolf", Tier.Small, _game.NewSite());
            P.GetInventory().RemoveAll();
            _game.Give("SwordIron", 1);
            _game.Give("Barley", 5);
            _game.Give("RawMeat", 5);
            ItemDrop.ItemData Of(string prefab) => P.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == prefab);
            // False leaves the sword to the game; Barley is handled but refused, and the player
            // keeps all 5.
            Assert.False(bowl.UseItem(P, Of("SwordIron")));
            Assert.True(bowl.UseItem(P, Of("Barley")));
            Assert.Equal("No animal that eats here likes Barley.", Said);
            Assert.Equal(5, Carried("Barley"));
            Assert.True(bowl.UseItem(P, Of("RawMeat")));
            Assert.Equal("RawMeat:5", bowl.Larder.Serialize());
            Assert.Equal(0, Carried("RawMeat"));
            GameFixture.Remove(bowl);
        }

        [Fact]
        public void HoverNamesStockFoodsReachAnimalsAndKeysInEnglishAndGerman()
        {
            var at = _game.NewSite();
            var small = _game.Place("wolf", Tier.Small, at);
            var large = _game.Place("wolf", Tier.Large, at + new Vector3(0f, 0f, 40f));
            var wolf = _game.Spawn("Wolf", at + new Vector3(3f, 0f, 0f));
            var boar = _game.Spawn("Boar", at + new Vector3(-3f, 0f, 0f));
            // The wolf is made fed, and one step lets the hover show it as fed.
            wolf.GetComponent<Tameable>().ResetFeedingTimer();
            Engine.Step();
            string empty = small.GetHoverText();
            Assert.StartsWith("Wolf Bowl <color=#b0b0b0>(for wolves and Wolfborn)</color>\n<color=#ff8f6b>Empty</color> · Food 0/20", empty);
            Assert.Contains("Eats: Boar meat, Deer meat, Lox meat, Neck tail, Sausages", empty);
            Assert.Contains("2 per meal · reach 12 m", empty);
            // The boar nearby is of another herd, so the hover names where it eats.
            Assert.Contains("Nearby: Wolf <color=#9be08c>(fed)</color> · Boar <color=#ff8f6b>(eats at boar stations)</color>", empty);
            Assert.Contains("[<color=yellow><b>E</b></color>] Fill with fodder\n[<color=yellow><b>Shift + E</b></color>] also cooked food", empty);
            // The small bowl shows no well-fed line; the large one does.
            Assert.DoesNotContain("Well fed", empty);
            small.GetComponent<ZNetView>().GetZDO().Set(FeedingStation.ZKey, "RawMeat:2;DeerMeat:5;NeckTail:1;LoxMeat:1;Sausages:1");
            // Largest stocks first, only four named and then "…", out of 5 + 2 + 1 + 1 + 1 = 10.
            Assert.Contains("Food 10/20: Deer meat 5, Boar meat 2, Neck tail 1, Lox meat 1, …", small.GetHoverText());
            Assert.Contains("Well fed:</color> <color=#b0b0b0>heals 50% faster, in love 25% more often, lucky births +25%", large.GetHoverText());

            Localization.instance.SetLanguage("German");
            try
            {
                string german = small.GetHoverText();
                Assert.StartsWith("Wolfsnapf <color=#b0b0b0>(für Wölfe und Wolfborn)</color>\nFutter 10/20: Hirschfleisch 5", german);
                Assert.Contains("[<color=yellow><b>Umschalt + E</b></color>] auch Gekochtes", german);
                Assert.Contains("Wohlgenährt:", large.GetHoverText());
            }
            finally { Localization.instance.SetLanguage("English"); }
            GameFixture.Remove(small, large, wolf, boar);
        }

        [Fact]
        public void ReachRingShowsOnHoverHidesAgainAndStaysAfterFilling()
        {
            var bowl = _game.Place("wolf", Tier.Small, _game.NewSite());
            var ring = bowl.GetComponentInChildren<CircleProjector>(true);
            Assert.False(ring.gameObject.activeSelf);
            // The ring's radius is the bowl's reach, and the ring stays hidden until hovered.
            Assert.Equal(bowl.Reach, ring.m_radius);
            bowl.GetHoverText();
            Assert.True(ring.gameObject.activeSelf);
            Engine.Run(1f);
            // Within 1 s of the last hover the ring is hidden again.
            Assert.False(ring.gameObject.activeSelf);

            P.GetInventory().RemoveAll();
            _game.Give("RawMeat", 2);
            bowl.Interact(P, false, false);
            // After filling, the ring is still shown 1 s before ReachAfterFilling runs out and
            // gone 1 s after it.
            Engine.Run(Cfg.ReachAfterFilling.Value - 1f);
            Assert.True(ring.gameObject.activeSelf);
            Engine.Run(2f);
            Assert.False(ring.gameObject.activeSelf);
            GameFixture.Remove(bowl);
        }

        [Fact]
        public void TornDownStationDropsItsFoodAndUnknownFoodIsPruned()
        {
            var at = _game.NewSite();
            var bowl = _game.Place("wolf", Tier.Small, at);
            bowl.GetComponent<ZNetView>().GetZDO().Set(FeedingStation.ZKey, "NoSuchModFood:6;RawMeat:5");
            // The unknown food is pruned within 12 s, leaving only RawMeat.
            Assert.True(_game.RunUntil(() => bowl.Larder.Serialize() == "RawMeat:5", 12f));
            bowl.GetComponent<WearNTear>().Remove(false);
            Engine.Step();
            // A destroyed Unity object compares equal to null.
            Assert.True(bowl == null);
            // All 5 meat lie on the ground within 3 m.
            Assert.Equal(5, OnGround("RawMeat", at, 3f));
        }

        [Fact]
        public void FillOfAStationAnotherPeerOwnsShowsAtOnceThenReverts()
        {
            var bowl = _game.Place("wolf", Tier.Small, _game.NewSite());
            var zdo = bowl.GetComponent<ZNetView>().GetZDO();
            zdo.Set(FeedingStation.ZKey, "RawMeat:4");
            zdo.SetOwner(424242L);
            P.GetInventory().RemoveAll();
            _game.Give("RawMeat", 2);
            bowl.Interact(P, false, false);
            // The fill shows at once on this client even though another peer holds the station.
            Assert.Equal("RawMeat:6", bowl.Larder.Serialize());
            Engine.Run(4f);
            // The owner never confirms, so within 4 s the larder is back to 4.
            Assert.Equal("RawMeat:4", bowl.Larder.Serialize());
            // Ownership comes back so Remove can destroy the bowl.
            zdo.SetOwner(ZDOMan.GetSessionID());
            GameFixture.Remove(bowl);
        }
    }
}
