/*
 * Checks the pure rules with no game running: the larder's "Item:count;…" text and its fill, plan
 * and remove steps, herd matching of animal names against ordered wildcard lists, and the well-fed
 * numbers. Each test builds its own objects, so the tests share no state.
 */
using System.Linq;
using FeedingTroughs.Core;
using Xunit;

namespace FeedingTroughs.Tests
{
    public class LarderTests
    {
        [Fact]
        public void TextFormRoundTripsAndSkipsBadParts()
        {
            // Unknown item names survive a round trip and keep their place in the order.
            Assert.Equal("NoSuchModFood:6;RawMeat:5", Larder.Parse("NoSuchModFood:6;RawMeat:5").Serialize());
            // Only well-formed parts are kept: "junk" has no colon, "Flax:x" no number, ":3" no
            // item and "Turnip:-1" a negative count, so RawMeat and Barley are all that remain.
            Assert.Equal("RawMeat:5;Barley:2", Larder.Parse("RawMeat:5;junk;Flax:x;:3;Turnip:-1;Barley:2").Serialize());
            Assert.True(Larder.Parse("").IsEmpty);
        }

        [Fact]
        public void AddFillsUpToTheCapacityAndReturnsWhatWentIn()
        {
            var l = Larder.Parse("RawMeat:15");
            // With 15 of 20 used only 5 fit, so 5 of the 8 deer meat go in and Add returns 5; the
            // next Add finds no space and returns 0.
            Assert.Equal(5, l.Add("DeerMeat", 8, 20));
            Assert.Equal(0, l.Add("RawMeat", 1, 20));
            Assert.Equal("RawMeat:15;DeerMeat:5", l.Serialize());
            Assert.Equal(0, l.Space(20));
        }

        [Fact]
        public void PlanMealIsNullWhenShortAndTakesLargestStocksFirst()
        {
            var l = Larder.Parse("Barley:1;RawMeat:1;DeerMeat:3");
            bool Meat(string item) => item.Contains("Meat");
            // Meat in stock is 1 + 3 = 4, short of 5, so there is no plan at all; for 4 the plan
            // takes DeerMeat 3 before RawMeat 1.
            Assert.Null(l.PlanMeal(Meat, 5));
            Assert.Equal("DeerMeat:3;RawMeat:1", Larder.FormatMeal(l.PlanMeal(Meat, 4)));
            // Still 4 after planning, so PlanMeal only plans and takes nothing out.
            Assert.Equal(4, l.Available(Meat));
        }

        [Fact]
        public void SummaryListsLargestFirstAndRemoveWhereReturnsWhatWent()
        {
            var l = Larder.Parse("A:1;B:5;C:5;D:2");
            // B and C tie at 5 and keep their text order, then D 2 and A 1.
            Assert.Equal("B,C,D,A", string.Join(",", l.Summary().Select(e => e.Item)));
            Assert.Equal("B:5", Larder.FormatMeal(l.RemoveWhere(i => i == "B")));
            l.Remove("C", 2);
            l.Remove("A", 1);
            // C drops from 5 to 3, and A, taken down to 0, is gone from the text.
            Assert.Equal("C:3;D:2", l.Serialize());
        }
    }

    public class HerdRulesTests
    {
        [Fact]
        public void FirstHerdInOrderWinsAndWildcardsMatch()
        {
            var r = new HerdRules();
            // Wolfborn1 matches "Wolfborn*" in the first herd, while Wolf_cub is not the plain
            // name "Wolf" and falls through to the "*" herd.
            r.Add("wolf", "Wolf, Wolfborn*");
            r.Add("any", "*");
            Assert.Equal("wolf", r.Match("Wolfborn1"));
            Assert.Equal("any", r.Match("Wolf_cub"));
        }

        [Fact]
        public void NoMatchIsNoHerdAndDefaultsCoverTheSelfTestAnimals()
        {
            var r = new HerdRules();
            // Fills the rules with each herd's default list, in this order.
            foreach (var id in new[] { "hen", "boar", "wolf", "bear", "asksvin", "lox", "moose", "dragon" }) r.Add(id, HerdRules.DefaultAnimals(id));
            // A name that no herd matches gives null.
            Assert.Null(r.Match("Troll"));
            Assert.Equal("bear", r.Match("Bjorn_spiritcaller"));
            Assert.Equal("dragon", r.Match("Dragon_Frost_0"));
            Assert.Equal("hen", r.Match("Chicken"));
        }
    }

    public class WellFedMathTests
    {
        [Fact]
        public void NumbersAreThoseTheSettingsTextsState()
        {
            // A one-in-30 roll with 25% more luck becomes one in 24, which is 30 × 0.8, so the
            // roll scale for 25 is 1 / 1.25.
            Assert.Equal(24, WellFedMath.LuckierOneIn(30, 25));
            Assert.Equal(24f, 30 * WellFedMath.LuckRollScale(25), 3);
            // 0.075 × 0.8 = 0.06, which stays below 1/15 ≈ 0.0667.
            Assert.True(0.075 * WellFedMath.LuckRollScale(25) < 1.0 / 15);
            Assert.Equal(1.5f, WellFedMath.HealPerSecond(100f, 100f, 50), 3);
            // With 0.5 and 25 the expected chance is 1 − 0.5 × 1.25 = 0.375.
            Assert.Equal(1f - 0.5f * 1.25f, WellFedMath.LoveSkipChance(0.5f, 25), 4);
            Assert.Equal(0f, WellFedMath.LoveSkipChance(0.1f, 100), 4);
        }
    }
}
