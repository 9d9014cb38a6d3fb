/*
 * Checks the station prefabs and how they look in the running game, using the shared fixture of
 * the "Game" collection. Static checks walk every herd and tier and inspect child layout, station
 * identity, the reach ring's radius against config, build category, localized texts, icon size,
 * and body meshes and materials. Live checks place stations through the fixture and write a larder
 * string straight into the station's ZDO under FeedingStation.ZKey. They then advance the engine
 * and compare bed scale, hay mesh height, food children and placement rings. Each live test ends
 * by removing what it placed, and config switches it changes are set back in finally blocks.
 */
using System.Linq;
using FeedingTroughs.Core;
using FeedingTroughs.Gameplay;
using UnityEngine;
using Xunit;

namespace FeedingTroughs.Tests
{
    [Collection("Game")]
    public class VisualsTests
    {
        /// <summary>
        /// Supplied by the "Game" collection, so every test class in it works in the same running
        /// world.
        /// </summary>
        private readonly GameFixture _game;
        public VisualsTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Maps a herd id and tier to a prefab name through Herd, then looks that name up in the
        /// live ZNetScene.
        /// </summary>
        private static GameObject Prefab(string herd, Tier tier) => ZNetScene.instance.GetPrefab(Herd.Get(herd).Prefab(tier));

        /// <summary>
        /// Sets the larder directly, in the "Item:count" form, instead of adding items, then
        /// advances 0.6 s so the station can pick up the new value.
        /// </summary>
        private static void Fill(FeedingStation s, string larder)
        {
            s.GetComponent<ZNetView>().GetZDO().Set(FeedingStation.ZKey, larder);
            Engine.Run(0.6f);
        }

        [Fact]
        public void EachPieceIsTheStationsModelWithCollidersHealthRingNameAndIcon()
        {
            foreach (var herd in Herd.All)
                foreach (var tier in Pieces.Tiers)
                {
                    var prefab = Prefab(herd.Id, tier);
                    // Children are joined in order, so the test needs exactly "model" then
                    // "ReachRing" and no other child.
                    var names = string.Join(",", Enumerable.Range(0, prefab.transform.childCount).Select(i => prefab.transform.GetChild(i).name));
                    Assert.Equal("model,ReachRing", names);
                    var station = prefab.GetComponent<FeedingStation>();
                    Assert.Equal((herd.Id, tier), (station.HerdId, station.Tier));
                    // Passing true also searches inactive children, so the ring is found even
                    // while hidden.
                    Assert.Equal(Cfg.For(tier).Reach.Value, prefab.GetComponentInChildren<CircleProjector>(true).m_radius);
                    var piece = prefab.GetComponent<Piece>();
                    // The category comes from the config Jotunn registered for this prefab, which
                    // is matched by reference.
                    Assert.Equal(Pieces.Category, Jotunn.Managers.PieceManager.Instance.Pieces.First(p => p.PiecePrefab == prefab).Config.Category);
                    // A localized result that still starts with "$" would mean the token was not
                    // translated.
                    Assert.False(Localization.instance.Localize(piece.m_name).StartsWith("$"));
                    Assert.False(Localization.instance.Localize(piece.m_description).StartsWith("$"));
                    Assert.Equal(128, piece.m_icon.texture.width);
                }
            // The large hen piece is checked as the silo: two box colliders and 800 health,
            // against 250 for the small wolf bowl.
            var silo = Prefab("hen", Tier.Large);
            Assert.Equal(2, silo.GetComponents<BoxCollider>().Length);
            Assert.Equal(800f, silo.GetComponent<WearNTear>().m_health);
            Assert.Equal("A feed silo for hens: the feed trickles out into the tray at its foot.",
                Localization.instance.Localize(silo.GetComponent<Piece>().m_description));
            Assert.Equal(250f, Prefab("wolf", Tier.Small).GetComponent<WearNTear>().m_health);
        }

        [Fact]
        public void EveryStyleHasABodyOfTrianglesInVanillaMaterials()
        {
            foreach (var herd in Herd.All)
                foreach (var tier in Pieces.Tiers)
                {
                    var model = Prefab(herd.Id, tier).transform.Find("model");
                    // Only meshes named with the "body_" prefix count as the body, and inactive
                    // ones are included.
                    var body = model.GetComponentsInChildren<MeshFilter>(true).Where(f => f.name.StartsWith("body_")).ToList();
                    Assert.NotEmpty(body);
                    Assert.All(body, f => Assert.True(f.sharedMesh.triangles.Length > 0 && f.sharedMesh.vertexCount > 0));
                    var mats = body.Select(f => f.GetComponent<MeshRenderer>().sharedMaterial.name).ToList();
                    // Materials are matched by name: dark herds need DarkWood_mat and the others
                    // woodwall, and every body also needs metalwall.
                    Assert.Contains(herd.Dark ? "DarkWood_mat" : "woodwall", mats);
                    Assert.Contains("metalwall", mats);
                }
            Assert.Contains("body_straw_roof", Prefab("hen", Tier.Large).transform.Find("model").GetComponentsInChildren<MeshFilter>(true).Select(f => f.name));
        }

        [Fact]
        public void BedRisesWithTheFillAndFoodIsShownInProportionUnlessSwitchedOff()
        {
            // Each test takes a fresh site so its stations don't share range with stations from
            // other tests.
            var at = _game.NewSite();
            var silo = _game.Place("hen", Tier.Large, at);
            var bowl = _game.Place("wolf", Tier.Small, at + new Vector3(5f, 0f, 0f));
            var bed = silo.transform.Find("model/bed");
            Engine.Run(0.6f);
            // Before anything is filled, the silo's bed is hidden.
            Assert.False(bed.gameObject.activeSelf);
            Fill(silo, "Barley:24");
            // Only the relative growth of the bed's y scale between 24 and 72 Barley is checked,
            // not exact values.
            float low = bed.localScale.y;
            Fill(silo, "Barley:72");
            Assert.True(bed.gameObject.activeSelf);
            Assert.True(bed.localScale.y > low);

            Fill(bowl, "RawMeat:10");
            var food = bowl.transform.Find("model/food");
            // Ten RawMeat in the bowl is expected to show as five children, each named after the
            // item.
            Assert.Equal(5, food.childCount);
            Assert.All(Enumerable.Range(0, food.childCount), i => Assert.Equal("RawMeat", food.GetChild(i).name));
            try
            {
                // With the switch off, the displayed food must be cleared. finally sets it back to
                // true so later tests in the shared world see it on.
                Cfg.ShowFoodInTrough.Value = false;
                Engine.Run(0.6f);
                Assert.Equal(0, food.childCount);
            }
            finally { Cfg.ShowFoodInTrough.Value = true; }
            GameFixture.Remove(silo, bowl);
        }

        [Fact]
        public void MangersHayPileGrowsWithTheFill()
        {
            var manger = _game.Place("lox", Tier.Large, _game.NewSite());
            var hay = manger.transform.Find("model/hay");
            Fill(manger, "Cloudberry:20");
            // Height is read from the mesh bounds rather than the transform scale, so the hay mesh
            // itself must change between 20 and 70 Cloudberry.
            float low = hay.GetComponent<MeshFilter>().sharedMesh.bounds.max.y;
            Fill(manger, "Cloudberry:70");
            Assert.True(hay.gameObject.activeSelf);
            Assert.True(hay.GetComponent<MeshFilter>().sharedMesh.bounds.max.y > low);
            GameFixture.Remove(manger);
        }

        [Fact]
        public void BuildMenuDescribesTheStationAndPlacingShowsTheSameHerdsCircles()
        {
            var at = _game.NewSite();
            // A wolf bowl and a boar bowl stand 6 m either side of the site, and the player stands
            // at its centre.
            var wolfBowl = _game.Place("wolf", Tier.Small, at + new Vector3(6f, 0f, 0f));
            var boarBowl = _game.Place("boar", Tier.Small, at + new Vector3(-6f, 0f, 0f));
            var p = _game.Player;
            p.transform.position = at;
            // With the inventory emptied, the given hammer is the only item, so First() returns
            // it.
            p.GetInventory().RemoveAll();
            _game.Give("Hammer", 1);
            var hammer = p.GetInventory().GetAllItems().First();
            p.EquipItem(hammer, true);
            var large = Prefab("wolf", Tier.Large).GetComponent<Piece>();
            // Finds the large wolf piece in the hammer's build table, then selects its category
            // and index to make it the placement ghost.
            Assert.True(p.m_buildPieces.GetPieceIndex(large, out var index, out var category));
            p.SetBuildCategory(category);
            p.SetSelectedPiece(index);
            try
            {
                Engine.Run(0.2f);
                string text = Hud.instance.m_pieceDescription.text;
                // The expected reach, capacity and per-meal figures are those of the large tier
                // under the config in force.
                Assert.StartsWith("A plank trough on trestles for wolves and Wolfborn.\n", text);
                Assert.Contains("Eats: Boar meat, Deer meat", text);
                Assert.Contains("reach 22 m · holds 80 · 2 per meal", text);
                Assert.Contains("Well fed: heals 50% faster", text);
                // While a wolf piece is being placed, the ghost's ring and the rings of existing
                // wolf stations show, and the boar bowl's ring stays hidden.
                Assert.True(p.m_placementGhost.GetComponentInChildren<CircleProjector>(true).gameObject.activeSelf);
                Assert.True(wolfBowl.GetComponentInChildren<CircleProjector>(true).gameObject.activeSelf);
                Assert.False(boarBowl.GetComponentInChildren<CircleProjector>(true).gameObject.activeSelf);
            }
            finally { p.UnequipItem(hammer, true); }
            GameFixture.Remove(wolfBowl, boarBowl);
        }
    }
}
