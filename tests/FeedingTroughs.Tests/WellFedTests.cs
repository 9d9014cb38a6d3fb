/*
 * Tests the well-fed status a tame animal gets from eating at a large station, and its effects.
 * FedAt builds a wolf station holding six RawMeat, spawns a wolf 4 m away and runs until the wolf
 * is no longer hungry. Each test pairs a wolf fed at a large station with one fed at a small
 * station as the control. The tests check how the status is kept and lost, the hover text, the
 * healing rate, how often love points are gained, and, with Starborn breeding, the birth-luck log
 * line.
 */
using System.Linq;
using FeedingTroughs.Core;
using FeedingTroughs.Gameplay;
using UnityEngine;
using Xunit;

namespace FeedingTroughs.Tests
{
    [Collection("Game")]
    public class WellFedTests
    {
        private readonly GameFixture _game;
        public WellFedTests(GameFixture game) { _game = game; }

        // A wolf that has eaten at a station of the given size.
        private (Character wolf, FeedingStation station) FedAt(Tier tier)
        {
            var at = _game.NewSite();
            var station = _game.Place("wolf", tier, at);
            station.GetComponent<ZNetView>().GetZDO().Set(FeedingStation.ZKey, "RawMeat:6");
            var wolf = _game.Spawn("Wolf", at + new Vector3(4f, 0f, 0f));
            // The wolf has 30 seconds to eat before the helper fails.
            Assert.True(_game.RunUntil(() => !wolf.GetComponent<Tameable>().IsHungry(), 30f));
            return (wolf, station);
        }

        /// <summary>
        /// Sets the animal as not pregnant, then on each tick clears love points and calls
        /// Procreate once. A tick counts when points were gained, for example 420 of 600 ticks
        /// gives 0.7.
        /// </summary>
        private static float LoveRate(Procreation proc, int ticks)
        {
            var zdo = proc.GetComponent<ZNetView>().GetZDO();
            zdo.Set(ZDOVars.s_pregnant, 0L);
            int loved = 0;
            for (int i = 0; i < ticks; i++)
            {
                zdo.Set(ZDOVars.s_lovePoints, 0, false);
                proc.Procreate();
                if (zdo.GetInt(ZDOVars.s_lovePoints, 0) > 0) loved++;
            }
            return (float)loved / ticks;
        }

        [Fact]
        public void MealAtALargeStationMakesWellFedUntilAMealElsewhere()
        {
            var (fed, trough) = FedAt(Tier.Large);
            var (plain, bowl) = FedAt(Tier.Small);
            var fedTame = fed.GetComponent<Tameable>();
            Assert.True(WellFed.Is(fedTame));
            Assert.False(WellFed.Is(plain.GetComponent<Tameable>()));

            // The fed wolf moves next to the small bowl and the large trough is emptied, so its
            // next meal can only come from the bowl.
            fed.transform.position = bowl.transform.position + new Vector3(3f, 0f, 0f);
            trough.GetComponent<ZNetView>().GetZDO().Set(FeedingStation.ZKey, "");
            // Shortening the fed time to 5 s brings hunger back quickly. The test waits for
            // hunger, then for the next meal.
            fedTame.m_fedDuration = 5f;
            Assert.True(_game.RunUntil(fedTame.IsHungry, 10f));
            Assert.True(_game.RunUntil(() => !fedTame.IsHungry(), 30f));
            Assert.False(WellFed.Is(fedTame));
            GameFixture.Remove(fed, plain, trough, bowl);
        }

        [Fact]
        public void WellFedAnimalHealsFasterFallsInLoveMoreOftenAndSaysSoOnHover()
        {
            var (fed, trough) = FedAt(Tier.Large);
            var (plain, bowl) = FedAt(Tier.Small);
            Assert.Contains("\n<color=#9be08c>Well fed</color> <color=#b0b0b0>(heals faster, in love more often, luckier births)</color>",
                fed.GetComponent<Tameable>().GetHoverText());
            Assert.DoesNotContain("Well fed", plain.GetComponent<Tameable>().GetHoverText());

            fed.SetHealth(fed.GetMaxHealth() * 0.5f);
            plain.SetHealth(plain.GetMaxHealth() * 0.5f);
            Engine.Run(30f);
            // Compares health regained from half health over 30 s. If the fed wolf gains 15 and
            // the plain one gains 10, the ratio is 1.5, within the ±0.1 allowed.
            float ratio = (fed.GetHealth() - fed.GetMaxHealth() * 0.5f) / (plain.GetHealth() - plain.GetMaxHealth() * 0.5f);
            Assert.InRange(ratio, 1.5f - 0.1f, 1.5f + 0.1f);

            var proc = fed.GetComponent<Procreation>();
            float chance = proc.m_pregnancyChance;
            // The fed wolf should gain love at 1 minus LoveSkipChance(chance, 25), and the plain
            // wolf at 1 minus chance, each within 0.06 over 600 ticks.
            Assert.InRange(LoveRate(proc, 600), 1f - WellFedMath.LoveSkipChance(chance, 25) - 0.06f, 1f - WellFedMath.LoveSkipChance(chance, 25) + 0.06f);
            Assert.InRange(LoveRate(plain.GetComponent<Procreation>(), 600), 1f - chance - 0.06f, 1f - chance + 0.06f);
            // The bonus must not be made by changing the component's own pregnancy chance.
            Assert.Equal(chance, proc.m_pregnancyChance);
            GameFixture.Remove(fed, plain, trough, bowl);
        }

        [Fact]
        public void WithStarbornBreedingAWellFedParentsBirthIsLuckier()
        {
            var (fed, trough) = FedAt(Tier.Large);
            var (plain, bowl) = FedAt(Tier.Small);
            Assert.True(Compat.Starborn);
            // Counts cubs already in the world, skipping destroyed characters, so only the two new
            // births are measured.
            int births = Character.GetAllCharacters().Count(c => c != null && Utils.GetPrefabName(c.gameObject) == "Wolf_cub");
            foreach (var parent in new[] { fed, plain })
            {
                // Marks each parent as pregnant so that one Procreate call gives a birth.
                parent.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pregnant, 1L);
                parent.GetComponent<Procreation>().Procreate();
            }
            Assert.Equal(births + 2, Character.GetAllCharacters().Count(c => c != null && Utils.GetPrefabName(c.gameObject) == "Wolf_cub"));
            // Only the fed parent's birth is logged as lucky, with the odds going from 1 in 30 to
            // 1 in 24.
            Assert.Single(_game.Log, l => l.Contains("gives birth: lucky chance"));
            Assert.Contains("Well fed Wolf gives birth: lucky chance 1 in 30 → 1 in 24", _game.Log);
            GameFixture.Remove(fed, plain, trough, bowl);
        }
    }
}
