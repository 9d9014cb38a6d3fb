using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FeedingTroughs.Core;
using HarmonyLib;
using UnityEngine;

namespace FeedingTroughs.Gameplay
{
    /// Hungry animals walk to a feeding station in reach and eat a meal there.
    /// Runs in front of the original UpdateConsumeItem, which stays in charge
    /// while no station with food is in reach.
    public static class FeedingAI
    {
        public static int MealsServed;

        /// ai, station - an animal ate there
        public static Action<MonsterAI, FeedingStation> Served;

        /// Receives trace lines about the feeding decisions of the animals.
        public static Action<string> Trace;
        private static void Note(MonsterAI ai, string what)
        {
            if (Trace != null)
            {
                Trace(string.Format("{0:0.0} {1}#{2:x}: {3}",
                    Time.time, Utils.GetPrefabName(ai.gameObject), ai.GetInstanceID() & 0xFFFF, what));
            }
        }

        /// <summary>
        /// Entries go away with their MonsterAI, so no cleanup is needed when an animal is
        /// destroyed.
        /// </summary>
        private static readonly ConditionalWeakTable<MonsterAI, State> States = new ConditionalWeakTable<MonsterAI, State>();

        /// <summary>The station this AI is heading to or eating at, if any.</summary>
        internal static FeedingStation TargetOf(MonsterAI ai)
        {
            State st;
            return States.TryGetValue(ai, out st) ? st.Target : null;
        }

        private const float WalkTimeout = 30f;
        private const float BlockSeconds = 45f;   // a place that turned out blocked/full
        private const float NoPathSeconds = 15f;  // a place that turned out unreachable; tried again after a bit
        private const int MaxPathChecks = 3;      // how many places per search get their path checked

        private sealed class State
        {
            public FeedingStation Target;
            public Vector3 Stand, Rim;
            public float GiveUpAt;      // time when the animal has taken too long to get there
            /// <summary>
            /// Starts high so the first hungry tick searches at once instead of waiting a full
            /// search interval.
            /// </summary>
            public float SearchTimer = 999f;
            public int Spot = -1;
            public float LastDist = float.MaxValue; // how far from the food it was when last checked
            public float CheckAt;       // when the progress is checked next
            public int Stuck;           // number of straight checks without getting closer
            public float LastTick;      // when this AI was last updated
            public readonly Dictionary<FeedingStation, float> Blocked = new Dictionary<FeedingStation, float>();
        }

        private static bool Run(MonsterAI ai, Humanoid humanoid, float dt, ref bool result)
        {
            Tameable tame = ai.m_tamable;
            Character self = ai.m_character;
            if (tame == null || self == null || ai.m_consumeItems == null || ai.m_consumeItems.Count == 0)
            {
                return true;
            }
            bool tamed = self.IsTamed();
            if (!tamed && !Cfg.WildEatFromTroughs.Value) { return true; }
            Diet.Animal animal = Diet.Get(Utils.GetPrefabName(ai.gameObject));
            if (animal == null) { return true; }

            State st = States.GetOrCreateValue(ai);
            st.SearchTimer += dt;
            if (st.Target == null && st.SearchTimer > ai.m_consumeSearchInterval)
            {
                st.SearchTimer = 0f;
                if (tame.IsHungry()) { Find(ai, animal, st); }
            }
            if (st.Target != null)
            {
                result = true;

                // time spent without updates doesn't count against the timeout or the stuck checks
                float away = Time.time - st.LastTick;
                // Time away from updates moves both deadlines back. For example, 10 s away turns
                // GiveUpAt 40 into 50. LastDist is reset so the next check doesn't count as stuck.
                if (away > 1f) { st.GiveUpAt += away; st.CheckAt += away; st.LastDist = float.MaxValue; }
                st.LastTick = Time.time;

                if (st.Target == null || !st.Target.IsValid || !tame.IsHungry()
                    || Time.time > st.GiveUpAt || !st.Target.HasMealFor(animal))
                {
                    Note(ai, "drop target (hungry " + tame.IsHungry() + ", timeout " + (Time.time > st.GiveUpAt)
                        + ", meal " + (st.Target != null && st.Target.HasMealFor(animal)) + ")");
                    // Only a timeout blocks the station; losing hunger or the meal just drops it.
                    if (Time.time > st.GiveUpAt) { Block(st, st.Target, BlockSeconds); }
                    Drop(ai, st);
                    return false;
                }

                // The claim is renewed on every tick for 5 s, so it lapses about 5 s after this AI
                // stops updating.
                st.Target.Claim(st.Spot, ai, 5f);   // refresh - others wait while that one is being eaten

                const float arrive = 0.6f;
                // With radius 1, the gap is 1.35 + 0.6 = 1.95 m from the rim.
                float gap = animal.Radius * 1.35f + arrive;
                float dxz = Utils.DistanceXZ(ai.transform.position, st.Rim);
                if (dxz > gap)
                {
                    // progress is measured against the rim, not the place it walks to
                    bool arrived = ai.MoveTo(dt, st.Stand, 0.25f, false);
                    if (Time.time > st.CheckAt)
                    {
                        // Progress means at least 0.25 m closer since the last check, which runs
                        // every 2.5 s. Progress keeps at least 12 s before giving up.
                        bool closer = st.LastDist - dxz >= 0.25f;
                        st.Stuck = closer ? 0 : st.Stuck + 1;
                        if (closer) { st.GiveUpAt = Mathf.Max(st.GiveUpAt, Time.time + 12f); }
                        st.LastDist = dxz;
                        st.CheckAt = Time.time + 2.5f;
                    }
                    // still on its way and making progress
                    if (!arrived && st.Stuck < 2) { return false; }
                    // Up to 1 m beyond the gap still counts as close enough to eat. Past that, a
                    // stuck animal keeps walking until MoveTo reports arrival, and is then
                    // blocked.
                    if (dxz > gap + 1f)
                    {
                        if (!arrived) { return false; }
                        Note(ai, "no way to the rim (" + dxz.ToString("0.0") + " m from it, "
                            + Utils.DistanceXZ(ai.transform.position, st.Stand).ToString("0.0") + " m from the place, stuck " + st.Stuck + ")");
                        Block(st, st.Target, BlockSeconds);
                        Drop(ai, st);
                        return false;
                    }
                }
                ai.StopMoving();
                Vector3 point = st.Target.FoodPoint;
                ai.LookAt(point);
                // It eats only once it faces the food within 35 degrees.
                if (!ai.IsLookingAt(point, 35f, false)) { return false; }

                Eat(ai, humanoid, tame, animal, st);
                return false;
            }

            // no station: a tamed one may still look for food on the ground, depending on a setting
            if (!tamed) { return true; }
            GroundFood ground = Cfg.GroundFeeding.Value;
            if (ground == GroundFood.WhenFollowing)
            {
                if (ai.GetFollowTarget() != null) { return true; }
            }
            else if (ground == GroundFood.Always) { return true; }
            // A tamed animal with ground feeding off skips the original entirely, so it never
            // picks food from the ground.
            result = false;
            return false;
        }

        private static void Find(MonsterAI ai, Diet.Animal animal, State st)
        {
            Vector3 pos = ai.transform.position;
            float now = Time.time;
            // This drops expired entries and destroyed stations. ToList copies the keys before
            // removing them from the dictionary.
            foreach (FeedingStation dead in st.Blocked.Where(kv => !kv.Key || kv.Value <= now).Select(kv => kv.Key).ToList())
            {
                st.Blocked.Remove(dead);
            }

            // nearest station with food in reach wins
            List<(FeedingStation s, float d)> near = new List<(FeedingStation, float)>();
            foreach (FeedingStation s in FeedingStation.All)
            {
                if (s == null || !s.IsValid || !s.Serves(animal) || st.Blocked.ContainsKey(s)) { continue; }
                float d = Utils.DistanceXZ(s.transform.position, pos);
                if (d > s.Reach) { continue; }                                  // out of the station's reach
                if (Mathf.Abs(s.transform.position.y - pos.y) > 6f) { continue; } // too far above or below
                if (!s.HasMealFor(animal)) { continue; }
                near.Add((s, d));
            }
            if (near.Count == 0)
            {
                // The guard skips building this costly string when nobody listens.
                if (Trace != null) { Note(ai, "hungry, no station with food in reach: " + string.Join("; ",
                    FeedingStation.All.Where(s => s && s.IsValid && s.Serves(animal)).Select(s => s.name + " "
                        + Utils.DistanceXZ(s.transform.position, pos).ToString("0.0") + "/" + s.Reach.ToString("0") + " m dy "
                        + (s.transform.position.y - pos.y).ToString("0.0") + " blocked " + st.Blocked.ContainsKey(s) + " meal " + s.HasMealFor(animal)))); }
                return; // nothing to eat - back to the vanilla version
            }

            int checkedPaths = 0;
            // Nearest first. Full stations are skipped without costing a path check.
            foreach ((FeedingStation s, float dist) in near.OrderBy(c => c.d))
            {
                Vector3 stand, rim;
                int spot = s.PickSpot(ai, pos, animal.Radius, out stand, out rim);
                if (spot < 0) { Note(ai, "all places taken at " + s.name); continue; } // no free place - try the next

                if (!ai.m_character.m_flying)
                {
                    // Non-flyers stop after MaxPathChecks path checks and stay without a target
                    // until the next search interval.
                    if (checkedPaths >= MaxPathChecks) { return; }
                    checkedPaths++;
                    // flyers skip the path check
                    if (!ai.HavePath(stand))
                    {
                        Note(ai, "no path to place " + spot + " of " + s.name);
                        Block(st, s, NoPathSeconds); // tried again after a bit
                        continue;
                    }
                }

                st.Target = s;
                st.Spot = spot;
                st.Stand = stand;
                st.Rim = rim;
                st.GiveUpAt = now + WalkTimeout;
                st.LastDist = float.MaxValue;
                st.CheckAt = now + 2.5f;
                st.LastTick = now;
                st.Stuck = 0;
                s.Claim(spot, ai, 5f);
                // This clears any ground item the original had picked, so it doesn't pull the
                // animal away.
                ai.m_consumeTarget = null;
                Note(ai, "heads to " + Utils.GetPrefabName(s.gameObject) + " place " + spot + ", " + dist.ToString("0.0") + " m");
                return;
            }
        }

        private static void Eat(MonsterAI ai, Humanoid humanoid, Tameable tame, Diet.Animal animal, State st)
        {
            FeedingStation station = st.Target;
            bool timedOut;
            List<Larder.Entry> meal = station.TakeMeal(animal, out timedOut);
            // On a timeout the target and claim are kept and the meal is tried again on the next
            // tick.
            if (timedOut) { return; }

            // Drop runs before the empty check, so the place is freed even when the meal was lost.
            Drop(ai, st); // meal done (or nothing left)

            if (meal == null || meal.Count == 0) { return; } // lost it in the meantime
            MealsServed++;
            Note(ai, "eats " + Larder.FormatMeal(meal) + " at " + Utils.GetPrefabName(station.gameObject));
            Served?.Invoke(ai, station);
            // Only the first entry's item is passed to the consume callback. Without an ItemDrop,
            // just the feeding timer is reset.
            GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(meal[0].Item);
            ItemDrop itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            if (itemDrop != null)
            {
                ai.m_onConsumedItem?.Invoke(itemDrop);
            }
            else
            {
                tame.ResetFeedingTimer();
            }
            if (station.Tier == Tier.Large) { WellFed.Mark(ai.m_nview); }
            humanoid.m_consumeItemEffects.Create(ai.transform.position, Quaternion.identity, null, 1f);
            if (ai.m_animator != null)
            {
                ai.m_animator.SetTrigger("consume");
            }
        }

        private static void Block(State st, FeedingStation s, float seconds)
        {
            if (s) { st.Blocked[s] = Time.time + seconds; }
        }

        private static void Drop(MonsterAI ai, State st)
        {
            if (st.Target) { st.Target.Release(st.Spot, ai); }
            st.Target = null;
            st.Spot = -1;
            // The next search waits a full interval after dropping a target.
            st.SearchTimer = 0f;
        }

        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateConsumeItem))]
        private static class StationsBeforeGroundFood
        {
            /// <summary>
            /// Returning true lets the original UpdateConsumeItem run, and false skips it.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, Humanoid humanoid, float dt, ref bool __result)
            {
                // Any exception is logged and hands control back to the original.
                try { return Run(__instance, humanoid, dt, ref __result); }
                catch (Exception ex) { FeedingTroughsPlugin.Log.LogWarning("Feeding AI: " + ex.Message); return true; }
            }
        }
    }
}
