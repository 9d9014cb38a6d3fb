/*
 * Runs the loaded game to see hungry animals find stations and eat: the herd choice, the meal
 * size, separate spots, the timeout, a station held by another peer, ground food and wild animals.
 * All tests share one GameFixture through the "Game" collection, so each works on its own far
 * site, removes what it placed and restores in finally any setting it changed. Watch hooks
 * FeedingAI.Served to record each meal, and FeedingAI.Trace captures the AI's log lines.
 */
using System.Collections.Generic;
using FeedingTroughs.Core;
using FeedingTroughs.Gameplay;
using UnityEngine;
using Xunit;

namespace FeedingTroughs.Tests
{
    [Collection("Game")]
    public class FeedingTests
    {
        private readonly GameFixture _game;
        public FeedingTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Writes the larder text straight into the station's ZDO under its key, without going
        /// through filling.
        /// </summary>
        private static void Stock(FeedingStation s, string larder) => s.GetComponent<ZNetView>().GetZDO().Set(FeedingStation.ZKey, larder);
        private static bool Hungry(Character c) => c.GetComponent<Tameable>().IsHungry();

        // Who ate where, and where it stood, while the action runs.
        private static List<(Character who, FeedingStation at, Vector3 stood)> Watch(System.Action action)
        {
            var seen = new List<(Character, FeedingStation, Vector3)>();
            var before = FeedingAI.Served;
            // The earlier handler is still called, and the finally block puts it back so a failing
            // assertion leaves no hook behind for later tests.
            FeedingAI.Served = (ai, s) => { before?.Invoke(ai, s); seen.Add((ai.GetComponent<Character>(), s, ai.transform.position)); };
            try { action(); }
            finally { FeedingAI.Served = before; }
            return seen;
        }

        [Fact]
        public void HungryAnimalWalksToItsOwnHerdsStationAndEatsOneMeal()
        {
            var at = _game.NewSite();
            // The boar bowl is the nearest at 2 m, but it belongs to another herd.
            var boarBowl = _game.Place("boar", Tier.Small, at + new Vector3(3f, 0f, 0f));
            var wolfBowl = _game.Place("wolf", Tier.Small, at + new Vector3(-6f, 0f, 0f));
            // A wolf bowl 7 m up and only about 1 m off to the side; the wolf must pass it over
            // for the one on its own level.
            var above = _game.Place("wolf", Tier.Small, at + new Vector3(5f, 7f, 1f));
            Stock(boarBowl, "RawMeat:6");
            Stock(wolfBowl, "RawMeat:6");
            Stock(above, "RawMeat:6");
            var wolf = _game.Spawn("Wolf", at + new Vector3(5f, 0f, 0f));
            int meals = FeedingAI.MealsServed;
            var ate = Watch(() => Assert.True(_game.RunUntil(() => !Hungry(wolf), 30f)));
            Assert.Equal(new[] { wolfBowl }, ate.ConvertAll(a => a.at));
            // One meal took 2 of the 6 meat.
            Assert.Equal("RawMeat:4", wolfBowl.Larder.Serialize());
            Assert.Equal("RawMeat:6", boarBowl.Larder.Serialize());
            Assert.Equal("RawMeat:6", above.Larder.Serialize());
            Assert.Equal(meals + 1, FeedingAI.MealsServed);
            // The wolf stood within 2 m of the bowl across the ground when it ate, so it walked
            // there first.
            Assert.True(Utils.DistanceXZ(ate[0].stood, wolfBowl.transform.position) < 2f);
            GameFixture.Remove(boarBowl, wolfBowl, above, wolf);
        }

        [Fact]
        public void AnimalOfNoHerdEatsAtAnyStationWithFoodItLikes()
        {
            var boars = Herd.Get("boar").Animals;
            var at = _game.NewSite();
            var silo = _game.Place("hen", Tier.Large, at);
            Stock(silo, "Carrot:3");
            var boar = _game.Spawn("Boar", at + new Vector3(4f, 0f, 0f));
            try
            {
                // An empty animal list leaves Boar in no herd; the shared setting is restored in
                // finally.
                boars.Value = "";
                Assert.Null(Diet.Get("Boar").Herd);
                Assert.True(_game.RunUntil(() => !Hungry(boar), 30f));
                // A boar's meal here took one of the 3 carrots.
                Assert.Equal("Carrot:2", silo.Larder.Serialize());
            }
            finally
            {
                boars.Value = (string)boars.DefaultValue;
                GameFixture.Remove(silo, boar);
            }
        }

        [Fact]
        public void TwoAnimalsTakeDifferentSpotsAndAFullStationSendsToTheNext()
        {
            var at = _game.NewSite();
            var bowl = _game.Place("wolf", Tier.Small, at);
            Stock(bowl, "RawMeat:10");
            var a = _game.Spawn("Wolf", at + new Vector3(5f, 0f, 0f));
            var b = _game.Spawn("Wolf", at + new Vector3(5f, 0f, 0.1f));
            var ate = Watch(() => Assert.True(_game.RunUntil(() => !Hungry(a) && !Hungry(b), 40f)));
            Assert.Equal(2, ate.Count);
            // The two wolves stood more than 0.3 m apart, so each had a spot of its own.
            Assert.True(Vector3.Distance(ate[0].stood, ate[1].stood) > 0.3f);

            var far = _game.Place("wolf", Tier.Small, at + new Vector3(-8f, 0f, 0f));
            Stock(far, "RawMeat:2");
            // The hen does nothing but hold claims, 30 m away.
            var holder = _game.Spawn("Hen", at + new Vector3(0f, 0f, 30f)).GetComponent<MonsterAI>();
            var c = _game.Spawn("Wolf", at + new Vector3(4f, 0f, 0f));
            var next = Watch(() => Assert.True(_game.RunUntil(() =>
            {
                // Each frame the hen claims spots 0 to 15 again for 5 s, so the near bowl stays
                // full and wolf c has to go to the far bowl.
                for (int i = 0; i < 16; i++) bowl.Claim(i, holder, 5f);
                return !Hungry(c);
            }, 40f)));
            Assert.Same(far, next[0].at);
            GameFixture.Remove(bowl, far, a, b, c, holder);
        }

        [Fact]
        public void StationNotReachedInTimeIsPassedOverForAWhile()
        {
            var at = _game.NewSite();
            var near = _game.Place("wolf", Tier.Small, at);
            var other = _game.Place("wolf", Tier.Small, at + new Vector3(-4f, 0f, 0f));
            Stock(near, "RawMeat:2");
            Stock(other, "RawMeat:2");
            var wolf = _game.Spawn("Wolf", at + new Vector3(3f, 0f, 0f));
            // With no walk speed the wolf cannot reach the nearest station before its time runs
            // out.
            wolf.m_walkSpeed = 0f;
            var trace = new List<string>();
            FeedingAI.Trace = trace.Add;
            try
            {
                // Waits for a "heads to" line after the first trace entry, that is, the wolf
                // choosing again after it timed out.
                Assert.True(_game.RunUntil(() => trace.Exists(l => l.Contains("heads to") && trace.IndexOf(l) > 0), 60f));
                Assert.Contains(trace, l => l.Contains("timeout True"));
                wolf.m_walkSpeed = 2f;
                var ate = Watch(() => Assert.True(_game.RunUntil(() => !Hungry(wolf), 30f)));
                // Once it can walk, the wolf eats at the other station; the one it timed out on is
                // still passed over.
                Assert.Same(other, ate[0].at);
            }
            finally { FeedingAI.Trace = null; }
            GameFixture.Remove(near, other, wolf);
        }

        [Fact]
        public void StationAnotherPeerOwnsIsAskedForAndWaitedOn()
        {
            var at = _game.NewSite();
            var bowl = _game.Place("wolf", Tier.Small, at);
            Stock(bowl, "RawMeat:4");
            var zdo = bowl.GetComponent<ZNetView>().GetZDO();
            // Hands the station to a made-up peer that never answers, so in 20 s nothing is eaten
            // and the wolf stays hungry.
            zdo.SetOwner(424242L);
            var wolf = _game.Spawn("Wolf", at + new Vector3(4f, 0f, 0f));
            int meals = FeedingAI.MealsServed;
            Engine.Run(20f);
            Assert.Equal(meals, FeedingAI.MealsServed);
            Assert.Equal("RawMeat:4", bowl.Larder.Serialize());
            Assert.True(Hungry(wolf));
            // With ownership back at this session, the same wolf now gets its meal of 2.
            zdo.SetOwner(ZDOMan.GetSessionID());
            Assert.True(_game.RunUntil(() => !Hungry(wolf), 30f));
            Assert.Equal("RawMeat:2", bowl.Larder.Serialize());
            GameFixture.Remove(bowl, wolf);
        }

        [Fact]
        public void GroundFoodSettingDecidesWhereTameAnimalsEat()
        {
            var at = _game.NewSite();
            // The player stands near, so the wolf has someone to follow.
            _game.Player.transform.position = at + new Vector3(-2f, 0f, -2f);
            bool EatsFromGround(GroundFood setting, bool following)
            {
                Cfg.GroundFeeding.Value = setting;
                var wolf = _game.Spawn("Wolf", at);
                if (following) wolf.GetComponent<MonsterAI>().SetFollowTarget(_game.Player.gameObject);
                var meat = Object.Instantiate(ObjectDB.instance.GetItemPrefab("RawMeat"), at + new Vector3(1.5f, 0f, 0f), Quaternion.identity);
                // Counts as eaten when the meat object is gone within 25 s.
                bool eaten = _game.RunUntil(() => meat == null, 25f);
                // The meat may already be destroyed, so null is passed; Remove skips nulls.
                GameFixture.Remove(wolf, meat ? meat.transform : null);
                return eaten;
            }
            try
            {
                Assert.True(EatsFromGround(GroundFood.Always, false));
                // A tame wolf that follows no one leaves ground food alone under WhenFollowing.
                Assert.False(EatsFromGround(GroundFood.WhenFollowing, false));
                Assert.True(EatsFromGround(GroundFood.WhenFollowing, true));
                Assert.False(EatsFromGround(GroundFood.Never, true));
            }
            finally { Cfg.GroundFeeding.Value = GroundFood.Always; }
        }

        [Fact]
        public void WildAnimalsEatAtStationsOnlyWhenTheSettingSaysSo()
        {
            var at = _game.NewSite();
            var bowl = _game.Place("wolf", Tier.Small, at);
            Stock(bowl, "RawMeat:4");
            var wild = _game.Spawn("Wolf", at + new Vector3(4f, 0f, 0f), tame: false);
            // With the default setting a wild wolf eats nothing in 15 s.
            Engine.Run(15f);
            Assert.Equal("RawMeat:4", bowl.Larder.Serialize());
            try
            {
                Cfg.WildEatFromTroughs.Value = true;
                // Once the setting is on, one meal of 2 comes out.
                Assert.True(_game.RunUntil(() => bowl.Larder.Serialize() == "RawMeat:2", 30f));
            }
            finally { Cfg.WildEatFromTroughs.Value = false; }
            GameFixture.Remove(bowl, wild);
        }
    }
}
