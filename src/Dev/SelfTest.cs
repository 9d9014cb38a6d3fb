/*
 * Runs the feeding-station test as one chain of coroutines. TryStart adds the component only when
 * a scratch save folder is given. Start hooks the Unity log and launches Run, which uses
 * environment flags to either join a server or host a world, and then runs the research, bonus or
 * farm checks. Every result is appended to the shared _report list as a PASS/FAIL line or as free
 * text. Flush rewrites report.txt from that list at the end of each lane and once more before
 * quitting, and each step is wrapped in Safe so a throwing step ends only itself. Shared helpers
 * place stations, spawn tamed hungry animals, move the player and aim the main camera for
 * screenshots saved next to the report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using FeedingTroughs.Core;
using FeedingTroughs.Gameplay;
using FeedingTroughs.Visual;

namespace FeedingTroughs.Dev
{
    /// <summary>
    /// Runs inside the game when TROUGHS_SELFTEST names a folder to write the report and screenshots to.
    /// Waits for the main menu, then hosts a scratch world or joins a server. Normal launches
    /// never start this.
    /// </summary>
    public class SelfTest : MonoBehaviour
    {
        // ---- what it found -----------------------------------------------------------------------------------
        private readonly List<string> _report = new List<string>();
        /// <summary>
        /// Tamed animals created by SpawnAt, in spawn order. Feeding walks this list and skips
        /// entries whose objects have been destroyed, using Unity's null check.
        /// </summary>
        private readonly List<Character> _animals = new List<Character>();
        /// <summary>
        /// Filled by the Served hook that Farm installs: each animal maps to the prefab names of
        /// the stations it was served at, one entry per meal. Feeding compares these names with the
        /// animal's herd.
        /// </summary>
        private readonly Dictionary<Character, List<string>> _ate = new Dictionary<Character, List<string>>();
        /// <summary>
        /// Output folder taken from TROUGHS_SELFTEST; report.txt, the screenshots and the icon PNGs
        /// are written here. TryStart sets it right after AddComponent, before Unity calls Start.
        /// </summary>
        private string _out;
        /// <summary>
        /// Read by the Harmony patches that StarbornChecks installs. A positive value replaces the
        /// one-in result of the chance method, a negative value replaces the dice's oneIn argument
        /// with its magnitude, and zero leaves both alone. It is static because the patch methods
        /// are static.
        /// </summary>
        private static int _otherOneIn;
        /// <summary>
        /// Cost string that Multiplayer waits for and then checks on the wolf bowl after joining,
        /// in the Name:amount form that Cost produces. The joined server has to be configured with
        /// this recipe for the checks to pass.
        /// </summary>
        private const string ServerWolfBowlRecipe = "Stone:2";

        /// <summary>
        /// Does nothing unless TROUGHS_SELFTEST is set and non-empty, so an ordinary launch leaves
        /// the host object untouched.
        /// </summary>
        public static void TryStart(GameObject host)
        {
            string dir = Environment.GetEnvironmentVariable("TROUGHS_SELFTEST");
            if (string.IsNullOrEmpty(dir)) return;
            // Keeps the game updating while its window is unfocused, so the real-time waits and
            // screenshots still advance during an unattended run.
            Application.runInBackground = true;

            // Keep the run away from the player's own save before anything else loads.
            string[] args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end so that args[i + 1] always exists. Every
            // -savedir followed by a non-empty value creates that folder and redirects the save
            // path, so when several are given the last one wins.
            bool set = false;
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-savedir" && !string.IsNullOrEmpty(args[i + 1]))
                {
                    Directory.CreateDirectory(args[i + 1]);
                    Utils.SetSaveDataPath(args[i + 1]);
                    set = true;
                }
            // Without a scratch save folder the run refuses to start and nothing is added to host,
            // so the player's own profiles and worlds are never written.
            if (!set)
            {
                FeedingTroughsPlugin.Log.LogError("Self test needs -savedir <scratch folder>; not starting it.");
                return;
            }

            // Unity calls Start only after this method returns, so _out is already set by then.
            var run = host.AddComponent<SelfTest>();
            run._out = dir;
        }

        /// <summary>
        /// Reads TROUGHS_SELFTEST_&lt;name&gt;. Only the exact string "1" turns a flag on, and an
        /// unset variable counts as off; for example, Flag("WORLD") reads TROUGHS_SELFTEST_WORLD.
        /// </summary>
        private static bool Flag(string name)
        {
            return (Environment.GetEnvironmentVariable("TROUGHS_SELFTEST_" + name) ?? "") == "1";
        }

        /// <summary>
        /// Subscribes OnLog before starting Run so errors raised at any point of the run reach the
        /// report. Run removes the handler again just before quitting.
        /// </summary>
        private void Start()
        {
            Directory.CreateDirectory(_out);
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        /// <summary>
        /// Keeps only errors and exceptions, each with its stack trace; warnings and plain log
        /// lines are dropped. These entries land in the report between the checks that were running
        /// when they happened.
        /// </summary>
        private void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error)
                _report.Add($"[{type}] {condition}\n{stackTrace}");
        }

        private System.Collections.IEnumerator Run()
        {
            // Waits up to 600 s of real time for both the main menu object and the item database.
            // After the timeout it continues anyway, and the later steps report whatever is
            // missing.
            float timeout = Time.realtimeSinceStartup + 600f;
            while ((FejdStartup.instance == null || ObjectDB.instance == null) && Time.realtimeSinceStartup < timeout)
                yield return null;

            // Let the main menu settle.
            yield return new WaitForSecondsRealtime(4f);

            // A join address takes priority over the WORLD flag. With neither set, the run only
            // writes the logged errors and quits. In each lane the test part runs only if a local
            // player exists after entering.
            string join = Environment.GetEnvironmentVariable("TROUGHS_SELFTEST_JOIN");
            if (!string.IsNullOrEmpty(join))
            {
                yield return Safe(EnterServer(join));
                if (Player.m_localPlayer != null) yield return Safe(Multiplayer());
            }
            else if (Flag("WORLD"))
            {
                yield return Safe(EnterWorld());
                if (Player.m_localPlayer != null) yield return Safe(WorldTest());
            }
            // Writes the final snapshot and unhooks the log, then waits half a second of real time
            // before asking the application to quit.
            Flush();
            Application.logMessageReceived -= OnLog;
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        /// <summary>
        /// Steps through inner by hand so that an exception thrown by its MoveNext is reported as
        /// "step failed" and ends only this step; the caller then moves on to its next step. Values
        /// that inner yields, nested enumerators included, are passed on for Unity to run, so
        /// exceptions raised inside those are outside this try.
        /// </summary>
        private System.Collections.IEnumerator Safe(System.Collections.IEnumerator inner)
        {
            while (true)
            {
                bool more;
                try { more = inner.MoveNext(); }
                catch (Exception e) { _report.Add("step failed: " + e); yield break; }
                // C# forbids a yield return inside a try block that has a catch clause, so only
                // MoveNext is guarded and the yield happens after the try.
                if (!more) yield break;
                yield return inner.Current;
            }
        }

        /// <summary>
        /// Overwrites report.txt with the whole list on every call, so repeated calls leave the
        /// latest complete snapshot instead of appending duplicates.
        /// </summary>
        private void Flush()
        {
            File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);
        }

        private System.Collections.IEnumerator Research()
        {
            ZNetScene scene = ZNetScene.instance;
            // Prefers the prefabs registered with the live network scene. Without that scene it
            // falls back to every loaded root GameObject, a set that can also contain scene
            // objects.
            if (scene == null) _report.Add("research: no ZNetScene in the menu, using the prefab cache");

            // Merges the prefab lists, drops nulls and collapses duplicate names to the first
            // object seen, so each later lookup by name finds exactly one object.
            var prefabs = (scene != null
                    ? scene.m_prefabs.Concat(scene.m_namedPrefabs.Values).Distinct()
                    : Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null))
                .Where(p => p != null)
                .GroupBy(p => p.name)
                .Select(g => g.First())
                .ToList();
            // The research lane only records facts for reading by hand; nothing here is a
            // PASS/FAIL check.
            _report.Add($"research: prefabs {prefabs.Count}");

            // ---------- every tameable or growing animal ----------
            foreach (GameObject go in prefabs.OrderBy(p => p.name))
            {
                var tame = go.GetComponent<Tameable>();
                var grow = go.GetComponent<Growup>();
                if (tame == null && grow == null) continue;
                var cr = go.GetComponent<Character>();
                var ai = go.GetComponent<MonsterAI>();
                var proc = go.GetComponent<Procreation>();
                var cap = go.GetComponent<CapsuleCollider>();
                string foods = ai?.m_consumeItems == null ? "-" : string.Join(",", ai.m_consumeItems.Where(i => i != null).Select(i => i.name));
                _report.Add($"TAME {go.name} '{cr?.m_name}' faction {cr?.m_faction} flying {cr?.m_flying} scale {go.transform.localScale.x:0.00} " +
                            $"cap r {cap?.radius:0.00} h {cap?.height:0.00} | tameable {tame != null} fed {tame?.m_fedDuration} taming {tame?.m_tamingTime} " +
                            $"commandable {tame?.m_commandable} saddle {tame?.m_saddleItem?.name} " +
                            $"| foods [{foods}] range {ai?.m_consumeRange} search {ai?.m_consumeSearchRange} every {ai?.m_consumeSearchInterval} " +
                            $"| procreation {proc != null} offspring {proc?.m_offspring?.name} love {proc?.m_requiredLovePoints} max {proc?.m_maxCreatures} range {proc?.m_totalCheckRange} " +
                            $"| growup {grow?.m_grownPrefab?.name} {grow?.m_growTime} alt {(grow?.m_altGrownPrefabs == null ? "" : string.Join("/", grow.m_altGrownPrefabs.Select(a => a.m_prefab?.name)))} | eggGrow {go.GetComponent<EggGrow>() != null}");
            }
            // Writes an EGG line for every prefab with EggGrow: what it hatches into, how long
            // that takes, and whether it needs a nearby fire or a roof.
            foreach (GameObject go in prefabs.OrderBy(p => p.name))
            {
                var egg = go.GetComponent<EggGrow>();
                if (egg != null) _report.Add($"EGG {go.name} → {egg.m_grownPrefab?.name} in {egg.m_growTime} s, fire {egg.m_requireNearbyFire} roof {egg.m_requireUnderRoof}");
            }

            // ---------- search the world for things a station could be built from ----------
            string[] look = new[] { "trough", "bowl", "bucket", "barrel", "tub", "basket", "crate", "feed", "hay", "straw", "manger", "chest", "cauldron", "planter", "sack", "pile", "stack", "log", "beam", "pole", "plank", "fence", "rope", "nail", "iron", "stone", "marble", "bench", "table" };
            // PIECES lists every prefab that has a Piece. OTHERS lists prefabs that are neither
            // pieces, characters nor items and whose name contains a word from look, matched
            // case-insensitively. Both lists are written only when the PIECES flag is set.
            var pieces = prefabs.Where(p => p.GetComponent<Piece>() != null).Select(p => p.name).OrderBy(n => n).ToList();
            if (Flag("PIECES")) _report.Add("PIECES " + string.Join(" ", pieces));
            var others = prefabs.Where(p => p.GetComponent<Piece>() == null && p.GetComponent<Character>() == null && p.GetComponent<ItemDrop>() == null)
                                .Select(p => p.name).Where(n => look.Any(l => n.IndexOf(l, StringComparison.OrdinalIgnoreCase) >= 0)).OrderBy(n => n).ToList();
            if (Flag("PIECES")) _report.Add("OTHERS " + string.Join(" ", others));
            string[] sampled = new[] { "wood_beam", "wood_floor", "woodiron_beam", "woodiron_pole", "wood_roof", "wood_pole_log", "iron_grate",
                                       "piece_bathtub", "goblin_strawpile", "barrell", "bucket", "wood_fence", "piece_chest_wood", "piece_cookingstation",
                                       "smelter", "fermenter", "darkwood_beam", "wood_wall_half" };
            // For each sampled name, records every renderer's materials, shaders and main texture
            // width, plus the wear, hit, placement and item-added effect prefabs of whichever of
            // those components exist. A name that is not found prints "missing".
            foreach (var name in sampled)
            {
                var go = prefabs.FirstOrDefault(g => g.name == name); if (go == null) { _report.Add($"MAT {name}: missing"); continue; }
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    _report.Add($"MAT {name}/{r.gameObject.name} ({r.GetType().Name}) lod {r.GetComponentInParent<LODGroup>() != null}: " +
                                string.Join(", ", r.sharedMaterials.Where(m => m != null).Select(m => m.name + " [" + m.shader.name + "] tex " + (m.HasProperty("_MainTex") && m.mainTexture != null ? m.mainTexture.name + " " + m.mainTexture.width : "-"))));
                var wnt = go.GetComponent<WearNTear>();
                if (wnt != null) _report.Add($"WNT {name}: {wnt.m_materialType} hp {wnt.m_health} new {wnt.m_new?.name} worn {wnt.m_worn?.name} broken {wnt.m_broken?.name} destroyed {string.Join(",", wnt.m_destroyedEffect.m_effectPrefabs.Select(e => e.m_prefab?.name))} hit {string.Join(",", wnt.m_hitEffect.m_effectPrefabs.Select(e => e.m_prefab?.name))}");
                var piece = go.GetComponent<Piece>();
                if (piece != null) _report.Add($"PIECE {name}: place {string.Join(",", piece.m_placeEffect.m_effectPrefabs.Select(e => e.m_prefab?.name))} cat {piece.m_category} comfort {piece.m_comfort}");
                var cook = go.GetComponent<CookingStation>();
                if (cook != null) _report.Add("COOK add " + string.Join(",", cook.m_addEffect.m_effectPrefabs.Select(e => e.m_prefab?.name)));
                var ferm = go.GetComponent<Fermenter>();
                if (ferm != null) _report.Add("FERM add " + string.Join(",", ferm.m_addedEffects.m_effectPrefabs.Select(e => e.m_prefab?.name)));
                var smelt = go.GetComponent<Smelter>();
                if (smelt != null) _report.Add("SMELT add " + string.Join(",", smelt.m_oreAddedEffects.m_effectPrefabs.Select(e => e.m_prefab?.name)));
            }
            // What each food item looks like: its attach child, its renderers and their bounds.
            foreach (string food in new[] {
                "RawMeat", "LoxMeat", "SerpentMeat", "SerpentMeatCooked", "CookedLoxMeat", "NeckTail", "Sausages", "FishRaw", "DeerMeat", "ChickenMeat",
                "Barley", "Flax", "Cloudberry", "Carrot", "Turnip", "Onion", "Mushroom", "Raspberry", "Blueberries", "Dandelion",
                "BeechSeeds", "BirchSeeds", "CarrotSeeds", "OnionSeeds", "TurnipSeeds", "Vineberry", "Fiddleheadfern", "MushroomSmokePuff", "Lingonberry" })
            {
                // ITEM lines measure the visible model: the renderers under the "attach" child
                // when it exists, otherwise the whole item, inactive renderers included.
                GameObject go = ObjectDB.instance?.GetItemPrefab(food);
                if (go == null) { _report.Add("ITEM " + food + ": missing"); continue; }
                Transform attach = go.transform.Find("attach");
                Renderer[] rs = (attach != null ? attach.gameObject : go).GetComponentsInChildren<Renderer>(true);
                // A default Bounds sits at the origin with zero size, so the box is seeded from
                // the first renderer and only the later ones are encapsulated; otherwise the
                // origin would be stretched into every box. With no renderers the reported size is
                // zero.
                Bounds bb = new Bounds();
                bool any = false;
                foreach (Renderer r in rs) { if (!any) { bb = r.bounds; any = true; } else bb.Encapsulate(r.bounds); }
                _report.Add($"ITEM {food} scale {go.transform.localScale.x:0.00} attach {attach != null} renderers {rs.Length} bounds {bb.size} | " +
                            string.Join(", ", rs.Select(r => r.gameObject.name + ":" + r.GetType().Name + " " + r.transform.localScale.x.ToString("0.00"))));
            }
            // Saves the research findings at the end of this lane as well, not only in Run's final
            // flush.
            Flush();
            yield break;
        }

        // ---------- host a world of our own ---------------------------------------------------------------------
        private System.Collections.IEnumerator EnterWorld()
        {
            // Without the main menu object there is nothing to start a world from, so the step
            // reports that and ends.
            FejdStartup fejd = FejdStartup.instance;
            if (fejd == null) { _report.Add("world: no FejdStartup"); yield break; }

            // Uses a dedicated local profile. Clearing m_firstSpawn skips the intro, and
            // SetProfile makes this the profile the game loads.
            var profile = new PlayerProfile("troughtester", FileHelpers.FileSource.Local);
            profile.SetName("Herder");
            profile.m_firstSpawn = false;     // skip the intro on the first spawn
            profile.Save();
            Game.SetProfile("troughtester", FileHelpers.FileSource.Local);

            // Uses a fixed world name and seed so every run generates the same terrain. The
            // world's metadata is saved before the server is started on it.
            var world = new World("TroughTest", "HQ7GnTiegh") { m_fileSource = FileHelpers.FileSource.Local };
            world.SaveWorldFWLData(DateTime.Now);

            // Marks the menu as starting this world, sets the session up as its server and then
            // loads the main scene.
            fejd.m_world = world;
            fejd.m_startingWorld = true;
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();
            fejd.TransitionToMainScene();
            _report.Add("world: loading " + world.m_name + " seed " + world.m_seedName);

            // Waits up to 300 s until the player exists, the network scene is up and no teleport
            // is in progress, then gives the world 6 s more to load. If the player never appears,
            // a line is reported and Run skips the world tests.
            float timeout = Time.realtimeSinceStartup + 300f;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting())
                   && Time.realtimeSinceStartup < timeout)
                yield return null;
            if (Player.m_localPlayer == null) { _report.Add("world: player never spawned"); yield break; }
            yield return new WaitForSecondsRealtime(6f);
            _report.Add("world: spawned at " + Player.m_localPlayer.transform.position);
        }

        // ---------- join a dedicated server -----------------------------------------------------------------------
        private System.Collections.IEnumerator EnterServer(string address)
        {
            FejdStartup fejd = FejdStartup.instance;
            if (fejd == null) { _report.Add("join: no FejdStartup"); yield break; }

            // The ROLE value (default "A") lets two clients use separate profiles on the same
            // server; role "B", for example, uses profile troughmpb and player name HerderB.
            string role = Environment.GetEnvironmentVariable("TROUGHS_SELFTEST_ROLE") ?? "A";
            var profile = new PlayerProfile("troughmp" + role.ToLowerInvariant(), FileHelpers.FileSource.Local);
            profile.SetName("Herder" + role);
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile("troughmp" + role.ToLowerInvariant(), FileHelpers.FileSource.Local);

            // Joins through the menu's dedicated-server path, passing the address string as given.
            fejd.SetServerToJoin(new ServerJoinData(new ServerJoinDataDedicated(address)));
            fejd.JoinServer();
            _report.Add("join: " + role + " connecting to " + address);

            // Uses the same wait as EnterWorld with a 240 s limit and 8 s to settle. The spawn
            // line records whether this client is the server and how many peers it sees.
            float timeout = Time.realtimeSinceStartup + 240f;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting())
                   && Time.realtimeSinceStartup < timeout)
                yield return null;
            if (Player.m_localPlayer == null) { _report.Add("join: player never spawned"); yield break; }
            yield return new WaitForSecondsRealtime(8f);
            _report.Add($"join: spawned at {Player.m_localPlayer.transform.position}, server {ZNet.instance.IsServer()}, peers {ZNet.instance.GetPeers().Count}");
        }

        private System.Collections.IEnumerator WorldTest()
        {
            // Runs exactly one hosted-world lane: RESEARCH wins over BONUS, and the farm runs when
            // neither flag is set.
            if (Flag("RESEARCH")) yield return Safe(Research());
            else if (Flag("BONUS")) yield return Safe(BonusLane());
            else yield return Safe(Farm());
        }

        // ---------- reach rings, hover text, build menu and the well fed bonus ----------------------------------
        private System.Collections.IEnumerator BonusLane()
        {
            Player p = Player.m_localPlayer;
            // Every FeedingAI trace line is appended, indented, so it appears under the check that
            // was running.
            FeedingAI.Trace = line => _report.Add("  ai " + line);
            // If both language flags are set, the later English call wins.
            if (Flag("DE")) Localization.instance.SetLanguage("German");
            if (Flag("EN")) Localization.instance.SetLanguage("English");
            p.SetGodMode(true);
            p.SetGhostMode(true);
            // The debug clock is pinned at 0.5 of the day cycle, with clear weather, so
            // screenshots from different runs are comparable.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.m_debugEnv = "Clear";
            _report.Add($"starborn installed: {Compat.Starborn}");

            // Works at a level meadow spot with a 45 m radius cleared around it and the player
            // standing 8 m to the −z side.
            Vector3 basePos = FlatSpot(p.transform.position);
            ClearArea(basePos, 45f);
            Stand(p, basePos + new Vector3(0f, 0f, -8f));
            yield return new WaitForSecondsRealtime(1.5f);

            // Places three wolf stations of rising tier along the x axis, at −9, 0 and +10 m from
            // the base.
            Herd wolf = Herd.Get("wolf");
            FeedingStation small = Place(wolf, Tier.Small, basePos + new Vector3(-9f, 0f, 0f), 0f);
            FeedingStation medium = Place(wolf, Tier.Medium, basePos, 0f);
            FeedingStation large = Place(wolf, Tier.Large, basePos + new Vector3(10f, 0f, 0f), 0f);
            yield return new WaitForSecondsRealtime(1.5f);

            var stations = new[] { small, medium, large };
            // Each station's ring must exist, start inactive and have the station's reach as its
            // radius. The raw radius and segment count are logged beside the check.
            foreach (FeedingStation s in stations)
            {
                CircleProjector ring = s.GetComponentInChildren<CircleProjector>(true);
                Check($"ring {s.Tier}: present / off when built / radius = reach",
                      $"{ring != null} / {ring != null && !ring.gameObject.activeSelf} / {ring != null && Mathf.Approximately(ring.m_radius, s.Reach)}", "True / True / True");
                if (ring != null) _report.Add($"  ring {s.Tier}: radius {ring.m_radius} segments {ring.m_nrOfSegments}, reach {s.Reach}");
            }
            // ShowReach(4f) shows every ring for a limited time. The check after 1 s expects all
            // rings on; the check made after both screenshots and another 4 s expects all of them
            // off.
            foreach (FeedingStation s in stations) s.ShowReach(4f);
            yield return new WaitForSecondsRealtime(1f);
            Check("rings shown on demand", string.Join(",", stations.Select(RingOn)), "True,True,True");
            // The top view is taken from 52 m up and 22 m to −z, aimed at one metre east of the
            // base. The low view is from 20 m to −z and 9 m up.
            yield return MainShot("b0_rings_top", new Pose(basePos + new Vector3(1f, 52f, -22f), Quaternion.LookRotation(new Vector3(0f, -52f, 22f))));
            yield return MainShot("b0_rings_low", Look(basePos + new Vector3(1f, 0.5f, 0f), 180f, 20f, 9f));
            yield return new WaitForSecondsRealtime(4f);
            Check("rings hide again", string.Join(",", stations.Select(RingOn)), "False,False,False");

            // While the large station is hovered its ring must show. Its hover text must contain
            // the fixed part of the food line (the eats string with an empty argument, trimmed),
            // the reach rounded to whole metres, and the well fed line.
            yield return HoverShot(p, large, "b1_hover_large");
            Check("ring while hovered", RingOn(large).ToString(), "True");
            string hover = large.GetHoverText();
            Check("hover lists food / reach / well fed",
                  $"{hover.Contains(Lang.T("ft_eats", "").Trim())} / {hover.Contains(Lang.T("ft_reach", Mathf.RoundToInt(large.Reach)))} / {hover.Contains(Lang.T("ft_wellfed"))}",
                  "True / True / True");
            // The small tier is expected to omit the well fed line from its hover text.
            Check("small station has no well fed line", small.GetHoverText().Contains(Lang.T("ft_wellfed")).ToString(), "False");
            yield return HoverShot(p, small, "b1_hover_small");
            // Standing 14 m away ends the hover, so 1.5 s later the ring must be off.
            Stand(p, basePos + new Vector3(0f, 0f, -14f));
            yield return new WaitForSecondsRealtime(1.5f);
            Check("ring off after looking away", RingOn(large).ToString(), "False");

            // Filling the large station must show its ring for ReachAfterFilling seconds. It is
            // checked 2 s before that time ends and again 1 s after; with 10 s configured, for
            // example, the checks fall about 8 s and 11 s after the fill.
            var inv = p.GetInventory();
            inv.RemoveAll();
            Give(inv, "RawMeat", 30);
            Give(inv, "DeerMeat", 10);
            large.Interact(p, false, false);
            yield return new WaitForSecondsRealtime(Cfg.ReachAfterFilling.Value - 2f);
            Check($"ring stays {Cfg.ReachAfterFilling.Value} s after filling", RingOn(large).ToString(), "True");
            yield return new WaitForSecondsRealtime(3f);
            Check("ring gone after that", RingOn(large).ToString(), "False");

            // Food lists are logged for inspection: the wolf's with limit 0, labelled "all", and
            // every herd's with limit 6, labelled "hover".
            _report.Add("food list wolf (all): " + Diet.FoodNames(wolf, 0));
            foreach (Herd h in Herd.All)
                _report.Add("food list " + h.Id + " (hover): " + Diet.FoodNames(h, 6));

            // The build-menu and well-fed parts each run in their own Safe wrapper, so a failure
            // in one still lets the other run. The report is flushed after both.
            yield return Safe(BuildMenuShot(p, wolf, basePos));
            yield return Safe(WellFedTest(p, basePos, medium, large));
            Flush();
        }

        /// <summary>
        /// Returns true only while the ring object is active in the hierarchy. The search includes
        /// inactive children, so a hidden ring is still found and counts as off, and a null station
        /// also counts as off.
        /// </summary>
        private static bool RingOn(FeedingStation s)
        {
            CircleProjector ring = s != null ? s.GetComponentInChildren<CircleProjector>(true) : null;
            return ring != null && ring.gameObject.activeInHierarchy;
        }

        private System.Collections.IEnumerator BuildMenuShot(Player p, Herd herd, Vector3 basePos)
        {
            // The player stands 4 m east and 6 m to −z of the base, leaves ghost mode, gets free
            // placement and equips a fresh hammer, found among the items by its drop prefab name.
            Stand(p, basePos + new Vector3(4f, 0f, -6f));
            p.SetGhostMode(false);
            p.m_noPlacementCost = true;
            var inv = p.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
            ItemDrop.ItemData hammer = inv.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Hammer");
            p.EquipItem(hammer, true);
            yield return new WaitForSecondsRealtime(1f);

            // Looks up the Piece of the herd's large station. If the hammer's piece table lacks
            // it, the step reports that and stops.
            p.UpdateAvailablePiecesList();
            Piece piece = ZNetScene.instance.GetPrefab(herd.Prefab(Tier.Large)).GetComponent<Piece>();
            if (p.m_buildPieces == null || !p.m_buildPieces.GetPieceIndex(piece, out Vector2Int index, out Piece.PieceCategory category))
            {
                _report.Add("build menu: piece not in the hammer");
                yield break;
            }
            // Selecting the category and slot makes the station the piece being placed. Looking
            // along +z with a 30° downward pitch for 2.5 s gives the placement ghost time to
            // appear in front of the player.
            p.SetBuildCategory(category);
            p.SetSelectedPiece(index);
            float until = Time.realtimeSinceStartup + 2.5f;
            while (Time.realtimeSinceStartup < until)
            {
                p.SetLookDir(Vector3.forward, 0f);
                p.m_lookPitch = 30f;
                p.UpdateEyeRotation();
                yield return null;
            }

            // The ghost must carry a FeedingStation and show its own circle. Every wolf station
            // already built must show its circle while placing; the expected three entries match
            // the three stations this lane built.
            GameObject ghost = p.m_placementGhost;
            CircleProjector ring = ghost != null ? ghost.GetComponentInChildren<CircleProjector>(true) : null;
            Check("ghost: is the station / shows its circle",
                  $"{ghost != null && ghost.GetComponent<FeedingStation>() != null} / {ring != null && ring.gameObject.activeInHierarchy}", "True / True");
            Check("neighbours' circles while placing",
                  string.Join(",", FeedingStation.All.Where(s => s && s.HerdId == herd.Id).Select(RingOn)), "True,True,True");
            // The piece description in the build menu must mention the food and the large tier's
            // configured reach, rounded. The text is logged flattened to one line.
            string text = Hud.instance.m_pieceDescription != null ? Hud.instance.m_pieceDescription.text : "";
            _report.Add("build menu: " + Flat(text));
            Check("build menu lists food and reach",
                  $"{text.Contains(Lang.T("ft_eats", "").Trim())} / {text.Contains(Lang.T("ft_reach", Mathf.RoundToInt(Cfg.For(Tier.Large).Reach.Value)))}", "True / True");
            yield return Shot("b2_build_menu");
            // After the screenshot the hammer is put away and ghost mode turned back on for the
            // well-fed part.
            p.UnequipItem(hammer, true);
            p.SetGhostMode(true);
            yield return new WaitForSecondsRealtime(0.5f);
        }

        // ---------- a wolf fed at the trough is well fed: it heals faster and breeds more --------------------------
        private System.Collections.IEnumerator WellFedTest(Player p, Vector3 basePos, FeedingStation medium, FeedingStation large)
        {
            // The medium station is filled from 30 fresh raw meat; the large one still holds what
            // BonusLane put into it.
            Give(p.GetInventory(), "RawMeat", 30);
            medium.Interact(p, false, false);
            Stand(p, basePos + new Vector3(4f, 0f, -14f));
            // Spawns one wolf beside each station, 2.5 m out on both axes, and marks both as fed
            // at the current time so they leave the food alone during the 20 s wait.
            Character fed = SpawnAt("Wolf", large.transform.position + new Vector3(2.5f, 0.2f, 2.5f));
            Character plain = SpawnAt("Wolf", medium.transform.position + new Vector3(-2.5f, 0.2f, 2.5f));
            foreach (Character c in new[] { fed, plain })
                c.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
            yield return new WaitForSecondsRealtime(20f);

            // After the wait, each wolf is put back by its station and its last feeding time is
            // zeroed. The loop then polls every second, for up to 60 s, until neither wolf is
            // hungry.
            Move(fed, large.transform.position + new Vector3(2.5f, 0.2f, 2.5f));
            Move(plain, medium.transform.position + new Vector3(-2.5f, 0.2f, 2.5f));
            foreach (Character c in new[] { fed, plain })
                c.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, 0L);
            float until = Time.realtimeSinceStartup + 60f;
            while (Time.realtimeSinceStartup < until && (fed.GetComponent<Tameable>().IsHungry() || plain.GetComponent<Tameable>().IsHungry()))
                yield return new WaitForSecondsRealtime(1f);

            Tameable fedTame = fed.GetComponent<Tameable>();
            Tameable plainTame = plain.GetComponent<Tameable>();
            Check("wolves ate (trough / bowl)", $"{!fedTame.IsHungry()} / {!plainTame.IsHungry()}", "True / True");
            // Expects the wolf that ate at the large trough to be well fed and the one at the
            // medium bowl not to be.
            Check("well fed: after the trough / after the bowl", $"{WellFed.Is(fedTame)} / {WellFed.Is(plainTame)}", "True / False");
            yield return AnimalHoverShot(p, fed, "b3_hover_wolf_wellfed");
            yield return AnimalHoverShot(p, plain, "b3_hover_wolf_plain");
            yield return new WaitForSecondsRealtime(1f);

            // Both wolves drop to half health, and the health each gains over 30 s is compared.
            // The expected ratio is 1 + HealingBonus/100, within 0.2: with a 50 % bonus, gains of
            // 6.0 and 4.0 give 1.5 and pass. If the plain wolf gains nothing, the ratio is taken
            // as 0.
            fed.SetHealth(fed.GetMaxHealth() * 0.5f);
            plain.SetHealth(plain.GetMaxHealth() * 0.5f);
            float fedStart = fed.GetHealth();
            float plainStart = plain.GetHealth();
            yield return new WaitForSecondsRealtime(30f);
            float fedGain = fed.GetHealth() - fedStart;
            float plainGain = plain.GetHealth() - plainStart;
            float ratio = plainGain > 0f ? fedGain / plainGain : 0f;
            _report.Add($"healing in 30 s: well fed +{fedGain:0.000}, plain +{plainGain:0.000} (max {fed.GetMaxHealth():0}), ratio {ratio:0.00}");
            float expected = 1f + Cfg.HealingBonus.Value / 100f;
            Check($"healing ratio about {expected:0.00}", (Mathf.Abs(ratio - expected) < 0.2f).ToString(), "True");

            // A quiet pen on dry land for the love test.
            Vector3 pen = DrySpot(basePos, 90f);
            // The pen is searched from bearing 90, which makes the first candidate 60 m along +x
            // from the base.
            ClearArea(pen, 12f);
            Stand(p, pen + new Vector3(-6f, 0f, -6f));
            // The wolves are moved into the pen and given 2 s, then pinned 0.1 m above the ground,
            // 1 m apart. Up to 20 s is spent waiting for both to calm down, and they are pinned
            // again before measuring.
            Move(fed, pen + Vector3.up * 0.3f);
            Move(plain, pen + new Vector3(1.2f, 0.3f, 0f));
            yield return new WaitForSecondsRealtime(2f);

            Vector3 floor = pen;
            floor.y = ZoneSystem.instance.GetGroundHeight(pen) + 0.1f;
            Move(fed, floor);
            Move(plain, floor + new Vector3(1f, 0f, 0f));
            Procreation fedProc = fed.GetComponent<Procreation>();
            Procreation plainProc = plain.GetComponent<Procreation>();
            MonsterAI fedAi = fed.GetComponent<MonsterAI>();
            MonsterAI plainAi = plain.GetComponent<MonsterAI>();
            float calm = Time.realtimeSinceStartup + 20f;
            while (Time.realtimeSinceStartup < calm && (fedAi.IsAlerted() || plainAi.IsAlerted()))
                yield return new WaitForSecondsRealtime(0.5f);

            Move(fed, floor);
            Move(plain, floor + new Vector3(1f, 0f, 0f));
            _report.Add($"love state: alerted {fedAi.IsAlerted()}/{plainAi.IsAlerted()}, hungry {fedTame.IsHungry()}/{plainTame.IsHungry()}, well fed {WellFed.Is(fedTame)}/{WellFed.Is(plainTame)}");
            // The chance is read before LoveRate runs so the last check can confirm it is
            // unchanged afterwards. Over 400 ticks the plain wolf should earn a point on about 1 −
            // chance of ticks, and the well-fed wolf on about 1 − LoveSkipChance(chance,
            // LoveBonus).
            float chance = fedProc.m_pregnancyChance;
            float fedRate = LoveRate(fedProc, 400);
            float plainRate = LoveRate(plainProc, 400);
            float fedWant = 1f - WellFedMath.LoveSkipChance(chance, Cfg.LoveBonus.Value);
            float plainWant = 1f - chance;
            // Distance and partner count are logged to help explain a love rate near zero.
            _report.Add($"love pen: wolves {Utils.DistanceXZ(fed.transform.position, plain.transform.position):0.0} m apart, " +
                        $"partners {SpawnSystem.GetNrOfInstances(ZNetScene.instance.GetPrefab("Wolf"), fed.transform.position, fedProc.m_partnerCheckRange, false, true)}");
            _report.Add($"love points per tick: well fed {fedRate:0.000} (expected {fedWant:0.000}), plain {plainRate:0.000} (expected {plainWant:0.000}); chance afterwards {fedProc.m_pregnancyChance}");
            // The tolerance is 0.07 on a share of 400 ticks. At a rate of 0.5 the share's standard
            // deviation is √(0.25/400) = 0.025, so the margin is about 2.8 of those.
            Check("love: well fed / plain near expected / chance restored",
                  $"{(Mathf.Abs(fedRate - fedWant) < 0.07f)} / {(Mathf.Abs(plainRate - plainWant) < 0.07f)} / {(fedProc.m_pregnancyChance == chance)}", "True / True / True");

            // The lucky-birth checks run only when the Compat.Starborn flag is set; otherwise a
            // line notes they were skipped.
            if (Compat.Starborn)
            {
                StarbornChecks(fedProc, plainProc);
                yield return new WaitForSecondsRealtime(1f);
            }
            else _report.Add("starborn: not installed, lucky birth bonus not tested");

            // A feeding time one tick after now, written without any station serving it, is
            // expected to end the well fed state.
            fed.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks + 1L);
            Check("well fed ends with the next meal elsewhere", WellFed.Is(fedTame).ToString(), "False");
        }

        // ---------- another mod changing the birth chance or the dice ----------------------------------------------
        private static void OtherModChance(ref int __result)
        {
            // Harmony postfix using Harmony's __result name. When _otherOneIn is positive it
            // overrides the one-in value the patched method returned.
            if (_otherOneIn > 0) __result = _otherOneIn;
        }

        private static void OtherModDice(ref int oneIn)
        {
            // Harmony prefix on the dice method. A negative _otherOneIn rewrites the oneIn
            // argument before the method runs; −10, for example, makes it 1 in 10.
            if (_otherOneIn < 0) oneIn = -_otherOneIn;
        }

        private static string Birth(Procreation proc)
        {
            // Clears Compat.LastLuck, marks the animal pregnant and calls Procreate, then reports
            // the last lucky roll as "normal->lucky" with at most one decimal. "0->0" means no
            // roll was recorded, which is what is expected for an animal that is not well fed.
            Compat.LastLuck = (0f, 0f);
            proc.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pregnant, 1L);
            proc.Procreate();
            return $"{Compat.LastLuck.Normal:0.#}->{Compat.LastLuck.Lucky:0.#}";
        }

        private void StarbornChecks(Procreation fed, Procreation plain)
        {
            int bonus = Cfg.LuckyBirthBonus.Value;
            // Builds the expected string for a base of 1 in oneIn: the base, then the base times
            // LuckRollScale(bonus). A scale of 1.5, for example, turns 30 into "30->45".
            string Want(int oneIn) => $"{oneIn}->{oneIn * WellFedMath.LuckRollScale(bonus):0.#}";
            Check("starborn: well fed birth / plain birth", Birth(fed) + " / " + Birth(plain), Want(30) + " / 0->0");

            // Uses its own Harmony id so UnpatchSelf in the finally block removes only these two
            // patches, even if a check throws. Harmony runs higher priorities first, so this
            // postfix at 200 runs after normal-priority postfixes and this prefix at 800 runs
            // before normal-priority prefixes.
            var harmony = new HarmonyLib.Harmony("zap.feedingtroughs.selftest.othermod");
            try
            {
                harmony.Patch(Compat.OneInForMethod(),
                    postfix: new HarmonyLib.HarmonyMethod(typeof(SelfTest), nameof(OtherModChance)) { priority = 200 });
                harmony.Patch(Compat.RollMethod(),
                    prefix: new HarmonyLib.HarmonyMethod(typeof(SelfTest), nameof(OtherModDice)) { priority = 800 });
                // The shared value is set before each group of births and reset to 0 afterwards;
                // the finally block resets it again.
                _otherOneIn = 15;
                Check("starborn + another mod raises the chance to 1 in 15: well fed / plain", Birth(fed) + " / " + Birth(plain), Want(15) + " / 0->0");
                _otherOneIn = 60;
                Check("starborn + another mod lowers it to 1 in 60: well fed", Birth(fed), Want(60));
                _otherOneIn = -10;
                Check("starborn + another mod changes the dice to 1 in 10: well fed", Birth(fed), Want(10));
                _otherOneIn = 0;

                // Calls the dice method directly with a fixed random number r and arguments oneIn,
                // false and 1. Compat.Parent is set to the given animal for the call and cleared
                // afterwards, even if the call throws.
                var roll = (System.Reflection.MethodInfo)Compat.RollMethod();
                int Roll(Procreation parent, int oneIn, double r)
                {
                    Compat.Parent = parent;
                    try { return (int)roll.Invoke(null, new object[] { oneIn, false, 1, new Func<double>(() => r) }); }
                    finally { Compat.Parent = null; }
                }
                // For reference, 1/15 ≈ 0.0667 and 1/60 ≈ 0.0167, and the numbers used sit just
                // above those. Only the well-fed parent is expected to turn them into a birth,
                // 0.019 succeeding and 0.0215 not. A oneIn of 0 means the dice are off and must
                // stay off.
                Check("dice 1 in 15, number 0.075: well fed / plain / no birth running",
                      $"{Roll(fed, 15, 0.075)} / {Roll(plain, 15, 0.075)} / {Roll(null, 15, 0.075)}", "1 / 0 / 0");
                Check("dice 1 in 60, number 0.0190 / 0.0215: well fed", $"{Roll(fed, 60, 0.019)} / {Roll(fed, 60, 0.0215)}", "1 / 0");
                Check("dice turned off (0) stay off when well fed", Roll(fed, 0, 0d).ToString(), "0");
            }
            finally
            {
                _otherOneIn = 0;
                harmony.UnpatchSelf();
            }
        }

        private static void Move(Character c, Vector3 at)
        {
            // Places a character directly: the transform and the rigidbody move together and the
            // velocity is cleared, so physics does not carry it away from the spot.
            c.transform.position = at;
            c.m_body.position = at;
            c.m_body.linearVelocity = Vector3.zero;
        }

        // Share of procreation ticks that earn a love point.
        private static float LoveRate(Procreation proc, int ticks)
        {
            // Clears the pregnancy first. Each tick then zeroes the love points, calls Procreate
            // once and counts the tick if points are above zero, so every tick is independent of
            // the ones before. Example: 212 of 400 ticks gives 0.53. The points are zeroed once
            // more at the end.
            ZDO zdo = proc.GetComponent<ZNetView>().GetZDO();
            zdo.Set(ZDOVars.s_pregnant, 0L);
            int loved = 0;
            for (int i = 0; i < ticks; i++)
            {
                zdo.Set(ZDOVars.s_lovePoints, 0, false);
                proc.Procreate();
                if (zdo.GetInt(ZDOVars.s_lovePoints, 0) > 0) loved++;
            }
            zdo.Set(ZDOVars.s_lovePoints, 0, false);
            return (float)loved / ticks;
        }

        private System.Collections.IEnumerator AnimalHoverShot(Player p, Character c, string name)
        {
            // The player stands 3.2 m to −z of the animal and re-aims at its centre point every
            // frame for 1.2 s. The pitch is −asin(dir.y) in degrees, so a direction with y = −0.5
            // gives a 30° look downward.
            Stand(p, c.transform.position + new Vector3(0f, 0f, -3.2f));
            float until = Time.realtimeSinceStartup + 1.2f;
            while (Time.realtimeSinceStartup < until)
            {
                Camera cam = Utils.GetMainCamera();
                Vector3 eye = cam != null ? cam.transform.position : p.m_eye.position;
                Vector3 dir = (c.GetCenterPoint() - eye).normalized;
                p.SetLookDir(dir, 0f);
                p.m_lookPitch = -Mathf.Asin(dir.y) * Mathf.Rad2Deg;
                p.UpdateEyeRotation();
                yield return null;
            }
            // Records the Tameable hover text flattened to one line, then takes a screenshot with
            // the HUD visible.
            _report.Add("hover " + name + ": " + Flat(c.GetComponent<Tameable>().GetHoverText()));
            yield return Shot(name);
        }

        private System.Collections.IEnumerator Extras(Player p, Vector3 basePos)
        {
            // Works at a dry spot found from bearing 180, whose first candidate lies 60 m to −z,
            // with 16 m cleared around it. RecipeTest runs directly because it needs no frames;
            // the others each run in a Safe wrapper.
            Vector3 spot = DrySpot(basePos, 180f);
            ClearArea(spot, 16f);
            Stand(p, spot + new Vector3(0f, 0f, -6f));
            yield return new WaitForSecondsRealtime(2f);
            yield return Safe(HotbarTest(p, spot));
            RecipeTest();
            yield return Safe(SecondStationTest(spot));
            yield return Safe(SpillTest(spot));
            yield return Safe(ForeignOwnerTest(p, spot));
        }

        // ---------- another player holds the station: a fill shows at once, the owner settles it ------------------
        private static void KeepFakeOwner()
        {
            // Postfix on ZDOMan.ReleaseNearbyZDOS that writes FakePeer back onto the held ZDO
            // after every pass, so the station keeps appearing to belong to another peer.
            if (_heldByFakePeer != null) _heldByFakePeer.SetOwner(FakePeer);
        }
        /// <summary>
        /// The ZDO kept under FakePeer; setting it to null switches KeepFakeOwner off.
        /// </summary>
        private static ZDO _heldByFakePeer;
        /// <summary>
        /// Owner id given to the held ZDO while the test pretends another peer owns the station.
        /// </summary>
        private const long FakePeer = 424242L;
        private System.Collections.IEnumerator ForeignOwnerTest(Player p, Vector3 at)
        {
            // A small wolf bowl 6 m east and 6 m along +z of the spot, preloaded with 4 raw meat
            // through its ZDO.
            FeedingStation bowl = Place(Herd.Get("wolf"), Tier.Small, at + new Vector3(6f, 0f, 6f), 0f);
            yield return new WaitForSecondsRealtime(1f);
            ZDO zdo = bowl.GetComponent<ZNetView>().GetZDO();
            zdo.Set(FeedingStation.ZKey, "RawMeat:4");

            // Pretend another peer owns the station; the zone release would otherwise hand it back to this session.
            var harmony = new HarmonyLib.Harmony("zap.feedingtroughs.selftest");
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS)),
                postfix: new HarmonyLib.HarmonyMethod(typeof(SelfTest), nameof(KeepFakeOwner)));
            // The ZDO is registered with the postfix before its owner changes, so even the next
            // release pass keeps it foreign. The 3 s wait lets such passes run before ownership is
            // checked.
            _heldByFakePeer = zdo;
            zdo.SetOwner(FakePeer);
            yield return new WaitForSecondsRealtime(3f);
            Check("station held by another player, owner is me", bowl.GetComponent<ZNetView>().IsOwner().ToString(), "False");

            // Filling with 2 raw meat must show 6 on this client straight away. Four seconds later
            // the larder must read 4 again, because the pretend owner never stores the fill.
            var inv = p.GetInventory();
            inv.RemoveAll();
            Give(inv, "RawMeat", 2);
            bowl.Interact(p, false, false);
            Check("fill sent to the other player, shown at once", bowl.Larder.Serialize(), "RawMeat:6");
            yield return new WaitForSecondsRealtime(4f);
            Check("they never wrote it: real contents again", bowl.Larder.Serialize(), "RawMeat:4");

            // After 15 more seconds a hungry wolf spawns 2.5 m east of the bowl. The Served hook
            // chains onto the previous one and counts only meals at this bowl; over 25 s a station
            // this client does not own must serve nothing.
            yield return new WaitForSecondsRealtime(15f);
            Character wolf = SpawnAt("Wolf", at + new Vector3(8.5f, 0.3f, 6f));
            int meals = 0;
            var previousServed = FeedingAI.Served;
            FeedingAI.Served = (a, s) => { previousServed?.Invoke(a, s); if (s == bowl) meals++; };
            yield return new WaitForSecondsRealtime(25f);
            Check("not the owner: meals / larder / wolf hungry",
                  $"{meals} / {bowl.Larder.Serialize()} / {wolf.GetComponent<Tameable>().IsHungry()}", "0 / RawMeat:4 / True");

            // Ownership returns to this session once the held ZDO is cleared, the patch removed
            // and the owner set back. Within 40 s the wolf must eat exactly once, taking 2 meat
            // and leaving "RawMeat:2".
            _heldByFakePeer = null;
            harmony.UnpatchSelf();
            zdo.SetOwner(ZDOMan.GetSessionID());
            float until = Time.realtimeSinceStartup + 40f;
            while (Time.realtimeSinceStartup < until && wolf.GetComponent<Tameable>().IsHungry())
                yield return new WaitForSecondsRealtime(1f);
            Check("handed over: meals / larder / wolf hungry",
                  $"{meals} / {bowl.Larder.Serialize()} / {wolf.GetComponent<Tameable>().IsHungry()}", "1 / RawMeat:2 / False");
            // Restores the previous hook before removing the bowl.
            FeedingAI.Served = previousServed;

            bowl.GetComponent<ZNetView>().Destroy();
        }

        // ---------- whatever is in the hand: feed it if the station takes it, keep it if not --------------------
        private System.Collections.IEnumerator HotbarTest(Player p, Vector3 at)
        {
            // A small wolf bowl 3 m to +z of the spot. The inventory holds one iron sword, 2
            // queens jam, 5 barley and 5 raw meat; Of finds a stack by its drop prefab name and
            // returns null if there is none.
            FeedingStation bowl = Place(Herd.Get("wolf"), Tier.Small, at + new Vector3(0f, 0f, 3f), 0f);
            yield return new WaitForSecondsRealtime(1f);
            var inv = p.GetInventory();
            inv.RemoveAll();
            Give(inv, "SwordIron", 1);
            Give(inv, "QueensJam", 2);
            Give(inv, "Barley", 5);
            Give(inv, "RawMeat", 5);
            ItemDrop.ItemData Of(string prefab) => inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

            // UseItem is expected to return false for the sword and the queens jam, and true for
            // barley while the larder stays empty. All 5 raw meat must go in.
            Check("hotbar sword on wolf bowl, handled", bowl.UseItem(p, Of("SwordIron")).ToString(), "False");
            Check("hotbar own meal (queens jam) on wolf bowl, handled", bowl.UseItem(p, Of("QueensJam")).ToString(), "False");
            Check("hotbar barley (hen food) on wolf bowl, handled / larder", bowl.UseItem(p, Of("Barley")) + " / " + bowl.Larder.Serialize(), "True / ");
            bowl.UseItem(p, Of("RawMeat"));
            yield return new WaitForSecondsRealtime(0.5f);
            Check("hotbar raw meat on wolf bowl, larder", bowl.Larder.Serialize(), "RawMeat:5");

            // A food no herd knows any more is pruned from the larder; the rest is kept.
            bowl.GetComponent<ZNetView>().GetZDO().Set(FeedingStation.ZKey, "NoSuchModFood:6;RawMeat:5");
            float until = Time.realtimeSinceStartup + 12f;
            while (Time.realtimeSinceStartup < until && bowl.Larder.Serialize() != "RawMeat:5")
                yield return new WaitForSecondsRealtime(0.5f);
            Check("unknown food pruned, larder", bowl.Larder.Serialize(), "RawMeat:5");
            bowl.GetComponent<ZNetView>().Destroy();
        }

        private void RecipeTest()
        {
            // Changes settings at runtime and expects the prefab's Piece to follow at once,
            // without waiting a frame. cost() formats the current resources as comma-joined
            // Name:amount entries.
            Herd herd = Herd.Get("wolf");
            var piece = ZNetScene.instance.GetPrefab(herd.Prefab(Tier.Small)).GetComponent<Piece>();
            System.Func<string> cost = () => string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            string saved = herd.Recipes[0].Value, savedStation = Cfg.Station.Value;
            herd.Recipes[0].Value = "Stone:3,Flint:2";
            Check("recipe changed at runtime, cost", cost(), "Stone:3,Flint:2");
            // After an unparseable value, and again after restoring, the checks expect
            // "FineWood:6,IronNails:4" and piece_workbench. They therefore assume the config held
            // those values when this test began.
            herd.Recipes[0].Value = "FineWod=10";          // nothing parses: the old cost stays
            Check("recipe with nothing valid, cost", cost(), "FineWood:6,IronNails:4");

            // An empty station setting must leave the piece with no crafting station, and naming a
            // prefab must attach that one.
            Cfg.Station.Value = "";                        // switched off, then changed
            Check("station empty, needs", piece.m_craftingStation != null ? piece.m_craftingStation.name : "nothing", "nothing");
            Cfg.Station.Value = "piece_stonecutter";
            Check("station changed, needs", piece.m_craftingStation != null ? piece.m_craftingStation.name : "nothing", "piece_stonecutter");
            // Both settings are put back from the values saved at the start.
            herd.Recipes[0].Value = saved; Cfg.Station.Value = savedStation;
            Check("restored, cost / station", cost() + " / " + piece.m_craftingStation?.name, "FineWood:6,IronNails:4 / piece_workbench");
        }

        // ---------- the other station gets a look in only when the one the animal eats from is full ---------------
        private System.Collections.IEnumerator SecondStationTest(Vector3 at)
        {
            Herd wolf = Herd.Get("wolf");
            // Both bowls get 20 s to settle before each is loaded with 6 raw meat. The wolf then
            // spawns 2 m east of the near bowl and 11 m from the far one.
            FeedingStation near = Place(wolf, Tier.Small, at + new Vector3(3f, 0f, -3f), 0f);
            FeedingStation far = Place(wolf, Tier.Small, at + new Vector3(-6f, 0f, -3f), 0f);
            yield return new WaitForSecondsRealtime(20f);
            near.GetComponent<ZNetView>().GetZDO().Set(FeedingStation.ZKey, "RawMeat:6");
            far.GetComponent<ZNetView>().GetZDO().Set(FeedingStation.ZKey, "RawMeat:6");

            // A hen that keeps every edge of the nearer bowl claimed
            Character holder = SpawnAt("Hen", at + new Vector3(0f, 0f, 14f));
            // Claims last 5 s, so the waiting loop below renews every edge claim each 0.5 s. The
            // hen itself stays 14 m to +z.
            var holderAi = holder.GetComponent<MonsterAI>();
            for (int i = 0; i < near.Shape.Edges.Length; i++) near.Claim(i, holderAi, 5f);
            Character wolfCharacter = SpawnAt("Wolf", at + new Vector3(5f, 0.2f, -3f));
            yield return new WaitForSecondsRealtime(0.5f);

            // Where the wolf would stand at each edge of both bowls, and whether it can get there.
            MonsterAI ai = wolfCharacter.GetComponent<MonsterAI>();
            // Diagnostic probe only: for every edge of both bowls, PickSpot receives the edge
            // point moved out along its Out direction. Each probe logs the stand point, its ground
            // and water height, and whether the wolf's AI has a path there.
            foreach (FeedingStation s in new[] { near, far })
                for (int i = 0; i < s.Shape.Edges.Length; i++)
                {
                    s.PickSpot(ai, s.transform.TransformPoint(s.Shape.Edges[i].Point) + s.transform.TransformDirection(s.Shape.Edges[i].Out),
                        0.5f, out Vector3 stand, out Vector3 mouth);
                    _report.Add($"  path probe {(s == near ? "near" : "far")} edge {i}: stand {stand} ground {ZoneSystem.instance.GetGroundHeight(stand):0.00} " +
                                $"water {ZoneSystem.instance.m_waterLevel:0.0} path {ai.HavePath(stand)}");
                }
            _report.Add($"  wolf at {wolfCharacter.transform.position}, bowls at {near.transform.position} / {far.transform.position}");

            FeedingStation ateAt = null;
            var previousServed = FeedingAI.Served;
            // The hook records the station the wolf is served at and chains onto the previous
            // hook. The loop ends at the first meal or after 60 s, and the hook is restored after
            // it.
            FeedingAI.Served = (a, s) => { previousServed?.Invoke(a, s); if (a.gameObject == wolfCharacter.gameObject) ateAt = s; };
            float until = Time.realtimeSinceStartup + 60f;
            while (Time.realtimeSinceStartup < until && ateAt == null)
            {
                for (int i = 0; i < near.Shape.Edges.Length; i++) near.Claim(i, holderAi, 5f);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            FeedingAI.Served = previousServed;
            // Logs the wolf's state to help explain a wolf that never ate. The check expects the
            // far bowl; any other station is named by its object name.
            _report.Add($"  wolf: hungry {wolfCharacter.GetComponent<Tameable>().IsHungry()}, to near {Utils.DistanceXZ(wolfCharacter.transform.position, near.transform.position):0.0} m, " +
                        $"to far {Utils.DistanceXZ(wolfCharacter.transform.position, far.transform.position):0.0} m, alerted {ai.IsAlerted()}, " +
                        $"target {ai.GetTargetCreature()?.name}, follow {ai.GetFollowTarget()?.name}, " +
                        $"consume target {ai.m_consumeTarget?.name}, sleeping {ai.IsSleeping()}");
            string where = ateAt == null ? "nowhere" : ateAt == far ? "far bowl" : ateAt == near ? "near bowl" : ateAt.name;
            Check("near bowl full of animals, wolf ate at", where, "far bowl");

            near.GetComponent<ZNetView>().Destroy();
            far.GetComponent<ZNetView>().Destroy();
        }

        // ---------- food that does not fit spills on the ground beside the bin ------------------------------------
        private System.Collections.IEnumerator SpillTest(Vector3 at)
        {
            // A large hen silo 8 m to +z of the spot. The 2.5 s wait after the RPC lets the larder
            // update and any spilled drops appear.
            FeedingStation silo = Place(Herd.Get("hen"), Tier.Large, at + new Vector3(0f, 0f, 8f), 0f);
            yield return new WaitForSecondsRealtime(1f);
            ZNetView nview = silo.GetComponent<ZNetView>();

            // One slot left, and five more sent on top of it: four of them have nowhere to go.
            nview.GetZDO().Set(FeedingStation.ZKey, "Barley:" + (silo.Capacity - 1));
            nview.InvokeRPC("FT_Add", "Barley:5");
            yield return new WaitForSecondsRealtime(2.5f);

            Vector3 siloPos = silo.transform.position;
            // Sums the stack sizes of barley drops within 4 m of the silo. The nearest must lie
            // more than 0.2592 m out horizontally and the highest less than 0.6 m above the silo
            // base. With no drops both values are 0, and the count check fails on 0.
            var spilled = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d.m_itemData.m_dropPrefab != null && d.m_itemData.m_dropPrefab.name == "Barley" && Vector3.Distance(d.transform.position, siloPos) < 4f).ToList();
            int onGround = spilled.Sum(d => d.m_itemData.m_stack);
            float nearest = spilled.Count == 0 ? 0f : spilled.Min(d => Utils.DistanceXZ(d.transform.position, siloPos));
            float topOfHeap = spilled.Count == 0 ? 0f : spilled.Max(d => d.transform.position.y - siloPos.y);
            Check("spill: larder / spilled / outside the bin / on the ground",
                  $"{silo.Larder.Total}/{silo.Capacity} / {onGround} / {nearest > 0.2592f} / {topOfHeap < 0.6f}",
                  $"{silo.Capacity}/{silo.Capacity} / 4 / True / True");
            // Removes the drops and the silo so the next test starts from an empty spot.
            foreach (ItemDrop d in spilled) d.GetComponent<ZNetView>().Destroy();
            nview.Destroy();
        }

        private void Check(string what, string actual, string expected)
        {
            // Compares strings exactly. Each check adds one PASS or FAIL line with the actual and
            // expected values and never stops the run.
            _report.Add((actual == expected ? "PASS " : "FAIL ") + what + ": " + actual + " (expected " + expected + ")");
        }

        private static Vector3 DrySpot(Vector3 basePos, float startBearing)
        {
            // Tries 16 points 60 m from basePos, one every 22.5° starting at startBearing (0 is
            // +z, 90 is +x). It returns the first whose ground lies more than 1.5 m above water,
            // with y set to that ground height, or basePos itself if none does.
            float water = ZoneSystem.instance.m_waterLevel;
            for (int i = 0; i < 16; i++)
            {
                Vector3 spot = basePos + Quaternion.Euler(0f, startBearing + i * 22.5f, 0f) * Vector3.forward * 60f;
                spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                if (spot.y > water + 1.5f) return spot;
            }
            return basePos;
        }

        // ---------- the farm: every station, animals around them, and what they ate -------------------------------
        private System.Collections.IEnumerator Farm()
        {
            Player p = Player.m_localPlayer;
            FeedingAI.Trace = line => _report.Add("  ai " + line);
            // Every meal is appended to _ate under the animal, as the serving station's prefab
            // name, for Feeding to match against the animal's herd later.
            FeedingAI.Served = (ai, s) =>
            {
                Character animal = ai.GetComponent<Character>();
                if (!_ate.TryGetValue(animal, out List<string> list)) _ate[animal] = list = new List<string>();
                list.Add(Utils.GetPrefabName(s.gameObject));
            };
            if (Flag("DE")) Localization.instance.SetLanguage("German");
            if (Flag("EN")) Localization.instance.SetLanguage("English");
            p.SetGodMode(true);
            p.SetGhostMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.m_debugEnv = "Clear";

            // Reports the herd of every known animal, with "(none)" when it has none, plus each
            // herd's accepted foods in sorted order and its portions per meal.
            foreach (var group in Diet.All.GroupBy(a => a.Herd?.Id ?? "(none)").OrderBy(g => g.Key))
                _report.Add("herd " + group.Key + ": " + string.Join(" ", group.Select(a => a.Prefab)));
            foreach (Herd h in Herd.All)
                _report.Add("accepts " + h.Id + ": " + string.Join(",", Diet.FoodsFor(h).OrderBy(x => x)) + $" | {h.Portions.Value} per meal");

            // For each herd and tier, logs whether the prefab is registered, saves its icon as
            // icon_<name>.png when one exists, and lists its cost (MISSING for an unresolved
            // resource), category and crafting station. With SHOTS, it also saves a 512 px render
            // of a temporary model and then destroys the model.
            int registered = 0;
            foreach (Herd h in Herd.All)
                foreach (Tier tier in Pieces.Tiers)
                {
                    string name = h.Prefab(tier);
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (prefab != null) registered++;
                    Pieces.Icons.TryGetValue(name, out Sprite icon);
                    if (icon != null) SavePng(icon.texture, Path.Combine(_out, "icon_" + name + ".png"));
                    string cost = piece == null ? "-" : string.Join(",", piece.m_resources.Select(r => (r.m_resItem != null ? r.m_resItem.name : "MISSING") + ":" + r.m_amount));
                    _report.Add($"piece {name} '{Lang.L("$" + h.Token(tier))}' registered {prefab != null} icon {icon != null} cost {cost} cat {piece?.m_category} station {piece?.m_craftingStation?.name}");
                    if (Flag("SHOTS"))
                    {
                        TroughModel model = Pieces.Model(h, tier);
                        Sprite render = Pieces.RenderIcon(model, h, 512);
                        if (render != null) SavePng(render.texture, Path.Combine(_out, "render_" + name + ".png"));
                        UnityEngine.Object.Destroy(model.gameObject);
                    }
                }
            // The registered count is compared with herds × tiers; 8 herds and 3 tiers, for
            // example, should give 24.
            _report.Add($"pieces registered: {registered}/{Herd.All.Length * Pieces.Tiers.Length}");
            _report.Add("descr wolf L: " + Lang.L("$" + Herd.Get("wolf").Token(Tier.Large) + "_desc"));

            // Showroom and Feeding share one flat spot with 50 m cleared around it, and each runs
            // in its own Safe wrapper.
            Vector3 basePos = FlatSpot(p.transform.position);
            _report.Add("farm: flat spot " + basePos);
            ClearArea(basePos, 50f);
            yield return new WaitForSecondsRealtime(1f);
            yield return Safe(Showroom(p, basePos));
            yield return Safe(Feeding(p, basePos));
            Flush();
        }

        // Every herd's three stations in a row, part filled with their icon food, then photographed.
        private System.Collections.IEnumerator Showroom(Player p, Vector3 basePos)
        {
            // Uses a slightly earlier debug time, 0.45, for the showroom photos and sets it back
            // to 0.5 at the end.
            EnvMan.instance.m_debugTime = 0.45f;
            Stand(p, basePos + new Vector3(0f, 0f, -9f));
            yield return new WaitForSecondsRealtime(2f);

            var placed = new List<FeedingStation>();
            // Each herd gets a column at x = (i − 3.5) × 4.4, so eight herds span −15.4 to +15.4
            // m. Rows are indexed by the tier's numeric value, at −4.5, 0 and +5 m on z, so the
            // Tier values must run from 0 to 2.
            for (int i = 0; i < Herd.All.Length; i++)
            {
                Herd herd = Herd.All[i];
                float x = (i - 3.5f) * 4.4f;
                float[] rows = { -4.5f, 0f, 5f };
                foreach (Tier tier in Pieces.Tiers)
                {
                    FeedingStation s = Place(herd, tier, basePos + new Vector3(x, 0f, rows[(int)tier]), 0f);
                    if (s != null) placed.Add(s);
                }
            }
            yield return new WaitForSecondsRealtime(1.5f);

            foreach (FeedingStation s in placed)
            {
                // Fills to 90 % of capacity for small, 60 % for medium and 35 % for large, shared
                // over the herd's icon foods with any remainder added to the first. Example:
                // capacity 20 at 60 % gives 12, which five foods split as 4, 2, 2, 2, 2.
                float fullness = s.Tier == Tier.Small ? 0.9f : s.Tier == Tier.Medium ? 0.6f : 0.35f;
                int amount = Mathf.RoundToInt(s.Capacity * fullness);
                string[] foods = s.Herd.IconFood;
                var larder = new Larder();
                for (int f = 0; f < foods.Length; f++)
                    larder.Add(foods[f], amount / foods.Length + (f == 0 ? amount % foods.Length : 0), s.Capacity);
                // Writes the larder straight to the ZDO, so no inventory is involved.
                s.GetComponent<ZNetView>().GetZDO().Set(FeedingStation.ZKey, larder.Serialize());
            }
            yield return new WaitForSecondsRealtime(1.5f);

            // Takes two overview shots, one shot per herd column from bearing 205, and then a
            // close-up of each large station named after its prefab.
            yield return MainShot("s0_showroom", Look(basePos + new Vector3(0f, 0.6f, 0.5f), 180f, 15f, 14f));
            yield return MainShot("s0_showroom_low", Look(basePos + new Vector3(0f, 0.5f, 0.5f), 195f, 13f, 5f));
            for (int i = 0; i < Herd.All.Length; i++)
            {
                Vector3 column = basePos + new Vector3((i - 3.5f) * 4.4f, 0.5f, 0.3f);
                yield return MainShot("s1_" + Herd.All[i].Id, Look(column, 205f, 9.5f, 3.6f));
            }
            foreach (FeedingStation large in placed.Where(s => s.Tier == Tier.Large))
                yield return MainShot("s2_close_" + Utils.GetPrefabName(large.gameObject), Close(large));

            // Destroys every showroom station. After 2 s it logs how many live stations remain (0
            // expected), since Feeding later centres its spawns on the mean position of all
            // stations.
            foreach (FeedingStation s in placed)
                if (s) s.GetComponent<ZNetView>().Destroy();
            EnvMan.instance.m_debugTime = 0.5f;
            yield return new WaitForSecondsRealtime(2f);
            var left = FeedingStation.All.Where(s => s);
            _report.Add($"showroom removed: {left.Count()} stations left (expected 0): " +
                        string.Join(", ", left.Select(s => $"{s.name} valid {s.IsValid} at {s.transform.position}")));
        }

        // A ring of stations, filled by hand; animals spawned around them must each eat at their own.
        private System.Collections.IEnumerator Feeding(Player p, Vector3 basePos)
        {
            // Ten stations sit on a circle of 11 m radius, 36° apart, each turned by −angle + 90°
            // relative to its place on the circle. The keys are herd_tier, which stay unique
            // because the two wolf and the two dragon stations differ in tier.
            var layout = new (string herd, Tier tier)[]
            {
                ("lox", Tier.Large), ("hen", Tier.Large), ("boar", Tier.Small), ("bear", Tier.Small), ("wolf", Tier.Medium),
                ("asksvin", Tier.Large), ("moose", Tier.Medium), ("dragon", Tier.Large), ("wolf", Tier.Large), ("dragon", Tier.Small)
            };
            var stations = new Dictionary<string, FeedingStation>();
            for (int i = 0; i < layout.Length; i++)
            {
                float angle = i * Mathf.PI * 2f / layout.Length;
                Vector3 at = basePos + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 11f;
                FeedingStation s = Place(Herd.Get(layout[i].herd), layout[i].tier, at, -angle * Mathf.Rad2Deg + 90f);
                // If any station fails to place, the whole feeding part ends, since the lookups
                // below need every key.
                if (s == null) { _report.Add("farm: placing failed " + layout[i].herd); yield break; }
                stations[layout[i].herd + "_" + layout[i].tier] = s;
            }
            yield return new WaitForSecondsRealtime(2f);

            FeedingStation silo = stations["hen_Large"];
            FeedingStation boarBowl = stations["boar_Small"];
            FeedingStation wolfBowl = stations["wolf_Medium"];
            FeedingStation bearBowl = stations["bear_Small"];
            FeedingStation asksvinTrough = stations["asksvin_Large"];
            FeedingStation manger = stations["lox_Large"];
            FeedingStation mooseTrough = stations["moose_Medium"];
            FeedingStation dragonTrough = stations["dragon_Large"];
            FeedingStation wolfTrough = stations["wolf_Large"];
            FeedingStation dragonTub = stations["dragon_Small"];
            Stand(p, basePos + new Vector3(0f, 0f, -16f));
            yield return MainShot("f0_empty_ring", Look(basePos + Vector3.up * 0.5f, 180f, 15f, 15f));

            var inv = p.GetInventory();
            // Resets and restocks the inventory with the foods the stations are filled from. Give
            // skips unknown names silently.
            inv.RemoveAll();
            Give(inv, "Barley", 60);
            Give(inv, "BeechSeeds", 10);
            Give(inv, "Dandelion", 10);
            Give(inv, "Carrot", 10);
            Give(inv, "Turnip", 6);
            Give(inv, "Blueberries", 30);
            Give(inv, "Mushroom", 6);
            Give(inv, "RawMeat", 40);
            Give(inv, "DeerMeat", 10);
            Give(inv, "NeckTail", 10);
            Give(inv, "CookedMeat", 5);
            Give(inv, "Vineberry", 12);
            Give(inv, "Fiddleheadfern", 10);
            Give(inv, "Cloudberry", 20);
            Give(inv, "Flax", 10);
            Give(inv, "Lingonberry", 20);
            Give(inv, "SerpentMeat", 16);
            Give(inv, "LoxMeat", 12);
            Give(inv, "CookedLoxMeat", 5);

            // Raw meat used on the hen silo is expected to be refused: the larder must stay empty,
            // and the meat left is logged.
            ItemDrop.ItemData meat = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == "RawMeat");
            bool handled = silo.UseItem(p, meat);
            _report.Add($"use raw meat on grain silo: handled {handled}, larder '{silo.Larder.Serialize()}' (expected empty), meat left {inv.CountItems(meat.m_shared.m_name, -1, true)}");
            ItemDrop.ItemData berries = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == "Blueberries");
            // Each Fill is one E press (alt false) or one Shift+E press (alt true), followed by a
            // log of the larder.
            Fill(p, boarBowl, false, "boar bowl (E)");
            _report.Add($"  blueberries left {inv.CountItems(berries.m_shared.m_name, -1, true)}");
            Fill(p, bearBowl, false, "bear bowl (E)");
            Fill(p, silo, false, "grain silo (E)");
            Fill(p, wolfBowl, false, "large wolf bowl (E)");
            Fill(p, wolfTrough, false, "wolf trough (E)");
            Fill(p, asksvinTrough, false, "asksvin trough (E)");
            Fill(p, manger, false, "lox manger (E)");
            Fill(p, mooseTrough, false, "moose trough (E)");
            // Taking 8 serpent meat away before the dragon tub caps what the tub can take at the
            // remaining 8. The 8 are then given back, so the dragon trough fills from them with E
            // and then with Shift+E.
            inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == "SerpentMeat").m_stack -= 8;
            Fill(p, dragonTub, false, "dragon tub (E)");
            Give(inv, "SerpentMeat", 8);
            Fill(p, dragonTrough, false, "dragon trough (E)");
            Fill(p, dragonTrough, true, "dragon trough (Shift+E)");
            // Cooked lox meat is expected to be used up, while 5 cooked boar meat stay because the
            // wolf stations do not take them.
            _report.Add($"  cooked lox left {inv.CountItems("$item_loxmeat_cooked", -1, true)} (expected 0), cooked boar meat left {inv.CountItems("$item_boar_meat_cooked", -1, true)} (wolves eat no cooked meat: 5)");
            yield return new WaitForSecondsRealtime(1.5f);

            // Hover screenshots of four stations, taken before any animals arrive.
            foreach (FeedingStation s in new[] { silo, wolfBowl, manger, dragonTrough })
                yield return HoverShot(p, s, "f1_hover_" + Utils.GetPrefabName(s.gameObject));

            // Animals spawn tamed and hungry on the outer side of the station named beside them.
            // That station is not always their herd's own, and the result below counts where each
            // one actually ate.
            Spawn("Hen", silo, 3f, 2);
            Spawn("Boar", boarBowl, 3.5f, 2);
            Spawn("Wolf", wolfBowl, 4f, 1);
            Spawn("Wolfborn1", wolfTrough, 4f, 1);
            Spawn("Bjorn_spiritcaller", boarBowl, 4f, 1);
            Spawn("Asksvin", asksvinTrough, 5f, 1);
            Spawn("Lox", silo, 4f, 1);
            Spawn("Moose", mooseTrough, 5f, 1);
            Spawn("Dragon_Fire_3", wolfTrough, 6f, 1);
            Spawn("Dragon_Frost_0", dragonTub, 3f, 1);
            yield return new WaitForSecondsRealtime(2f);

            _report.Add("animals: " + string.Join(", ", _animals.Where(a => a).Select(a =>
                $"{Utils.GetPrefabName(a.gameObject)} tamed {a.IsTamed()} hungry {a.GetComponent<Tameable>().IsHungry()} herd {Diet.Get(Utils.GetPrefabName(a.gameObject))?.Herd?.Id}")));
            yield return MainShot("f2_animals", Look(basePos + Vector3.up * 0.5f, 180f, 15f, 15f));
            yield return HoverShot(p, boarBowl, "f2_hover_boarbowl_animals");

            // Waits up to 90 s while any animal is still hungry, polling every 3 s. Shot n of the
            // eating stations is taken once more than 2n meals have been served; the second shot
            // (n = 1), for example, comes after the third meal.
            float until = Time.realtimeSinceStartup + 90f;
            int shot = 0;
            var eating = new[] { wolfTrough, manger, silo, dragonTrough, boarBowl };
            while (Time.realtimeSinceStartup < until && _animals.Any(a => a && a.GetComponent<Tameable>().IsHungry()))
            {
                yield return new WaitForSecondsRealtime(3f);
                if (shot < eating.Length && FeedingAI.MealsServed > shot * 2)
                {
                    yield return MainShot("f3_eating_" + shot, Wide(eating[shot]));
                    shot++;
                }
            }
            _report.Add($"after {90f - (until - Time.realtimeSinceStartup):0} s: meals {FeedingAI.MealsServed}");

            // An animal counts as own only if it ate at least once and every station it ate at has
            // a prefab name starting with piece_ft_<herd>_. It counts as not fed if it never ate,
            // and as foreign otherwise, including animals with no herd. For a not-fed animal, the
            // distance to its nearest own-herd station and its AI state are logged.
            int own = 0, foreign = 0, notFed = 0;
            foreach (Character a in _animals.Where(x => x))
            {
                string prefab = Utils.GetPrefabName(a.gameObject);
                Herd herd = Diet.Get(prefab)?.Herd;
                _ate.TryGetValue(a, out List<string> ate);
                bool ok = ate != null && ate.Count > 0 && ate.All(w => herd != null && w.StartsWith("piece_ft_" + herd.Id + "_"));
                if (ate == null || ate.Count == 0) notFed++;
                else if (ok) own++;
                else foreign++;
                Tameable tame = a.GetComponent<Tameable>();
                _report.Add($"  {prefab} ({herd?.Id}): ate at [{(ate == null ? "" : string.Join(", ", ate))}] {(ok ? "OK" : "WRONG")}, hungry {tame.IsHungry()}, fedDuration {tame.m_fedDuration}");
                if (ate == null || ate.Count == 0)
                {
                    MonsterAI ai = a.GetComponent<MonsterAI>();
                    FeedingStation home = FeedingStation.All.Where(s => s && s.Herd == herd)
                        .OrderBy(s => Utils.DistanceXZ(s.transform.position, a.transform.position)).FirstOrDefault();
                    _report.Add($"    not fed: to own station {(home ? Utils.DistanceXZ(home.transform.position, a.transform.position).ToString("0.0") : "-")} m, alerted {ai.IsAlerted()}, " +
                                $"target {(ai.GetTargetCreature() ? ai.GetTargetCreature().name : "")}, follow {(ai.GetFollowTarget() ? ai.GetFollowTarget().name : "")}, sleeping {ai.IsSleeping()}, at {a.transform.position}");
                }
            }
            _report.Add($"RESULT own station {own}, foreign station {foreign}, not fed {notFed}");
            // Logs each ring station's final larder next to its fill level.
            foreach (var kv in stations)
                _report.Add($"larder {kv.Key}: {kv.Value.Larder.Serialize()} ({kv.Value.Larder.Total}/{kv.Value.Capacity})");

            yield return HoverShot(p, manger, "f4_hover_manger");
            yield return MainShot("f4_after", Look(basePos + Vector3.up * 0.5f, 160f, 14f, 9f));
            // Ground food, tearing down the boar bowl and the extra tests follow, each in its own
            // Safe wrapper.
            yield return Safe(GroundFoodTest(p, basePos));
            yield return Safe(DestroyTest(boarBowl));
            yield return Safe(Extras(p, basePos));
        }

        private void Fill(Player p, FeedingStation s, bool alt, string what)
        {
            // A single Interact press; alt is the secondary-use flag that the callers pass for
            // Shift+E.
            s.Interact(p, false, alt);
            _report.Add($"fill {what}: {s.Larder.Serialize()} ({s.Larder.Total}/{s.Capacity})");
        }

        // ---------- food on the ground: eaten while following, at home only as the config says ---------------------
        private System.Collections.IEnumerator GroundFoodTest(Player p, Vector3 basePos)
        {
            // Runs the same search as DrySpot from bearing 0, whose first candidate lies 60 m to
            // +z, and falls back to the base when no spot is dry.
            Vector3 at = basePos;
            float water = ZoneSystem.instance.m_waterLevel;
            for (int i = 0; i < 16; i++)
            {
                Vector3 spot = basePos + Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * 60f;
                spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                if (spot.y > water + 1.5f) { at = spot; break; }
            }
            ClearArea(at, 12f);
            Stand(p, at + new Vector3(-2f, 0f, -2f));
            // The wolf follows the player, and raw meat dropped 1.5 m from the spot must disappear
            // within 60 s.
            Character wolf = SpawnAt("Wolf", at);
            MonsterAI ai = wolf.GetComponent<MonsterAI>();
            ai.SetFollowTarget(p.gameObject);
            yield return new WaitForSecondsRealtime(1f);

            GameObject meat = Instantiate(ObjectDB.instance.GetItemPrefab("RawMeat"), at + new Vector3(1.5f, 0.5f, 0f), Quaternion.identity);
            float until = Time.realtimeSinceStartup + 60f;
            while (Time.realtimeSinceStartup < until && Alive(meat))
                yield return new WaitForSecondsRealtime(1f);
            _report.Add($"ground food, wolf following: meat eaten {!Alive(meat)} (expected True), hungry {wolf.GetComponent<Tameable>().IsHungry()}");

            // Following then stops, the wolf is made hungry and the player stands about 17 m away
            // (12 m on both axes). New meat beside the wolf should be eaten only when
            // GroundFeeding is Always. Both results are logged with their expectation rather than
            // checked as PASS/FAIL.
            ai.SetFollowTarget(null);
            wolf.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, 0L);
            Stand(p, at + new Vector3(-12f, 0f, -12f));
            meat = Instantiate(ObjectDB.instance.GetItemPrefab("RawMeat"), wolf.transform.position + new Vector3(1.5f, 0.5f, 0f), Quaternion.identity);
            bool eats = Cfg.GroundFeeding.Value == GroundFood.Always;
            until = Time.realtimeSinceStartup + 30f;
            while (Time.realtimeSinceStartup < until && Alive(meat))
                yield return new WaitForSecondsRealtime(1f);
            _report.Add($"ground food, wolf at home ({Cfg.GroundFeeding.Value}): meat eaten {!Alive(meat)} (expected {eats}), wolf hungry {wolf.GetComponent<Tameable>().IsHungry()}");
        }

        private static bool Alive(GameObject go)
        {
            // An object counts as gone once Unity has destroyed it or its ZNetView is no longer
            // valid.
            return go != null && go.GetComponent<ZNetView>().IsValid();
        }

        // ---------- a station torn down drops what it held -------------------------------------------------------
        private System.Collections.IEnumerator DestroyTest(FeedingStation s)
        {
            // Copies the larder through its string form before removing the piece via WearNTear.
            // After 1.5 s it sums the item drops within 3 m by prefab name; every drop in that
            // radius counts, whatever its source.
            Larder before = Larder.Parse(s.Larder.Serialize());
            Vector3 pos = s.transform.position;
            string name = Utils.GetPrefabName(s.gameObject);
            s.GetComponent<WearNTear>().Remove(false);
            yield return new WaitForSecondsRealtime(1.5f);
            var dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => Vector3.Distance(d.transform.position, pos) < 3f).ToList()
                .GroupBy(d => d.m_itemData.m_dropPrefab.name)
                .Select(g => g.Key + ":" + g.Sum(d => d.m_itemData.m_stack));
            _report.Add("destroy " + name + ": had " + before.Serialize() + ", dropped " + string.Join(";", dropped));
        }

        private FeedingStation Place(Herd herd, Tier tier, Vector3 at, float yaw)
        {
            // Puts the herd's prefab for the tier on the ground at at, turned by yaw degrees. If
            // the prefab is not registered it logs that and returns null.
            GameObject prefab = ZNetScene.instance.GetPrefab(herd.Prefab(tier));
            if (prefab == null)
            {
                _report.Add("place: no prefab " + herd.Prefab(tier));
                return null;
            }
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f)).GetComponent<FeedingStation>();
        }

        // Spawns animals on the outer side of a station, away from the middle of all stations.
        private void Spawn(string prefab, FeedingStation near, float dist, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // away is the station's horizontal offset from the mean position of all stations.
                // Animals fan out 0.6 rad apart around that bearing, so two animals sit at −0.3
                // and +0.3 rad, dist metres out and 0.2 m above the ground.
                Vector3 away = near.transform.position - FeedingStation.All.Aggregate(Vector3.zero, (v, s) => v + s.transform.position) / FeedingStation.All.Count;
                away.y = 0f;
                float angle = Mathf.Atan2(away.z, away.x) + (i - (count - 1) * 0.5f) * 0.6f;
                Vector3 at = near.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist;
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
                SpawnAt(prefab, at);
            }
        }

        private Character SpawnAt(string prefab, Vector3 at)
        {
            // If the prefab is missing, logs it and returns null.
            GameObject source = ZNetScene.instance.GetPrefab(prefab);
            if (source == null)
            {
                _report.Add("spawn: missing " + prefab);
                return null;
            }
            // Uses a random yaw, tames the animal, zeroes its last feeding time so it starts out
            // hungry, and records it in _animals.
            GameObject go = Instantiate(source, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Character c = go.GetComponent<Character>();
            c.SetTamed(true);
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, 0L);
            _animals.Add(c);
            return c;
        }

        private static void Give(Inventory inv, string item, int n)
        {
            // Adds n of the item; an unknown item name is ignored without a report line.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab != null) inv.AddItem(prefab, n);
        }

        private static void Stand(Player p, Vector3 at)
        {
            // Works like Move, but for the player and placed 0.1 m above the ground at that spot.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
            p.transform.position = at;
            p.m_body.position = at;
            p.m_body.linearVelocity = Vector3.zero;
        }

        // Removes trees, rocks, pickables and wild creatures around a spot.
        private void ClearArea(Vector3 c, float r)
        {
            // Measures distance horizontally only. Invalid views and the player are skipped, and
            // tamed characters are kept, so animals spawned by earlier tests survive later clears.
            // The number of removed objects is logged.
            int cleared = 0;
            foreach (ZNetView v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (v == null || !v.IsValid() || v.GetComponent<Player>() != null || Utils.DistanceXZ(v.transform.position, c) > r) continue;
                if (v.GetComponent<TreeBase>() != null || v.GetComponent<TreeLog>() != null || v.GetComponent<Destructible>() != null
                    || v.GetComponent<MineRock>() != null || v.GetComponent<MineRock5>() != null || v.GetComponent<Pickable>() != null
                    || (v.GetComponent<Character>() != null && !v.GetComponent<Character>().IsTamed()))
                {
                    v.Destroy();
                    cleared++;
                }
            }
            _report.Add("farm: cleared " + cleared + " objects");
        }

        // A dry, level meadow spot some way from the player.
        private Vector3 FlatSpot(Vector3 from)
        {
            // Searches rings from 40 to 296 m out in 8 m steps, 24 bearings (15° apart) on each
            // ring. A point qualifies if it is in Meadows and more than 2 m above water, and all
            // 36 samples at 6, 12 and 18 m in 12 directions are more than 1.5 m above water and
            // within 1.6 m of its height. The fallback is 40 m east of from, keeping from's
            // height.
            float water = ZoneSystem.instance.m_waterLevel;
            for (float dist = 40f; dist < 300f; dist += 8f)
                for (int i = 0; i < 24; i++)
                {
                    float angle = i * Mathf.PI * 2f / 24f;
                    Vector3 at = new Vector3(from.x + Mathf.Cos(angle) * dist, 0f, from.z + Mathf.Sin(angle) * dist);
                    if (WorldGenerator.instance.GetBiome(at) != Heightmap.Biome.Meadows) continue;
                    float height = ZoneSystem.instance.GetGroundHeight(at);
                    bool ok = height > water + 2f;
                    for (int k = 0; k < 12 && ok; k++)
                    {
                        float dir = k * Mathf.PI / 6f;
                        foreach (float ring in new[] { 6f, 12f, 18f })
                        {
                            float ground = ZoneSystem.instance.GetGroundHeight(at + new Vector3(Mathf.Cos(dir), 0f, Mathf.Sin(dir)) * ring);
                            ok &= ground > water + 1.5f && Mathf.Abs(ground - height) < 1.6f;
                        }
                    }
                    if (ok) return new Vector3(at.x, height, at.z);
                }
            _report.Add("farm: no flat spot found");
            return from + new Vector3(40f, 0f, 0f);
        }

        // ---------- shots taken from the main camera ----------
        private static float Extent(FeedingStation s)
        {
            // The largest side of any collider box in the station's shape, used to scale camera
            // distances.
            return s.Shape.Colliders.Max(b => Mathf.Max(b.size.x, b.size.y, b.size.z));
        }

        private static Pose Close(FeedingStation s)
        {
            // The camera sits 1.45 × extent away but at least 1.4 m, so an extent of 2 m gives 2.9
            // m. The aim point is the higher of 0.8 × the food-centre height and 0.4 × the top of
            // the colliders, and the offset (right, up, −z) is turned with the station.
            float dist = Mathf.Max(1.4f, Extent(s) * 1.45f);
            Vector3 target = s.transform.position + Vector3.up * Mathf.Max(s.Shape.FoodCenter.y * 0.8f, s.Shape.Colliders.Max(b => b.max.y) * 0.4f);
            Vector3 eye = target + s.transform.rotation * new Vector3(0.35f, 0.75f, -1f).normalized * dist;
            return new Pose(eye, Quaternion.LookRotation(target - eye));
        }

        private static Pose Wide(FeedingStation s)
        {
            // Aims 0.6 m above the station base from at least 7 m, or 4 × extent when that is
            // larger, using the same kind of offset turned with the station.
            Vector3 target = s.transform.position + Vector3.up * 0.6f;
            Vector3 eye = target + s.transform.rotation * new Vector3(0.5f, 0.55f, -1f).normalized * Mathf.Max(7f, Extent(s) * 4f);
            return new Pose(eye, Quaternion.LookRotation(target - eye));
        }

        private static Pose Look(Vector3 target, float bearing, float dist, float height)
        {
            // Bearing 0 puts the eye on the +z side of the target and bearing 180 on the −z side.
            // Look(t, 180, 15, 15), for example, places it 15 m to −z and 15 m up, looking down at
            // 45°.
            Vector3 eye = target + Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * dist + Vector3.up * height;
            return new Pose(eye, Quaternion.LookRotation(target - eye));
        }

        private System.Collections.IEnumerator HoverShot(Player p, FeedingStation s, string name)
        {
            // The player stands on the station's outer side, away from the mean position of all
            // stations, 1.3 m plus 0.6 × extent from it. For 1.2 s it re-aims each frame at 70 %
            // of the food-centre height. The hover object's name shows what the view actually hit,
            // followed by the hover text and a screenshot with the HUD.
            Vector3 away = s.transform.position - FeedingStation.All.Aggregate(Vector3.zero, (v, x) => v + x.transform.position) / FeedingStation.All.Count;
            away.y = 0f;
            Stand(p, s.transform.position + away.normalized * (1.3f + Extent(s) * 0.6f));
            float until = Time.realtimeSinceStartup + 1.2f;
            while (Time.realtimeSinceStartup < until)
            {
                Camera cam = Utils.GetMainCamera();
                Vector3 eye = cam != null ? cam.transform.position : p.m_eye.position;
                Vector3 dir = (s.transform.position + Vector3.up * s.Shape.FoodCenter.y * 0.7f - eye).normalized;
                p.SetLookDir(dir, 0f);
                p.m_lookPitch = -Mathf.Asin(dir.y) * Mathf.Rad2Deg;
                p.UpdateEyeRotation();
                yield return null;
            }
            _report.Add("hover object: " + (p.GetHoverObject() != null ? p.GetHoverObject().name : "none"));
            _report.Add("hover " + Utils.GetPrefabName(s.gameObject) + ": " + Flat(s.GetHoverText()));
            yield return Shot(name);
        }

        private System.Collections.IEnumerator MainShot(string name, Pose pose)
        {
            // Without a main camera the shot is skipped with a report line.
            Camera main = Utils.GetMainCamera();
            GameCamera gc = GameCamera.instance;
            if (main == null)
            {
                _report.Add("mainshot: no camera");
                yield break;
            }
            // Disables GameCamera so it stops moving the main camera, hides the HUD, sets a 50°
            // field of view and places the camera at pose. Two frames render before the capture at
            // the end of a frame, and two more pass before the field of view, camera control and
            // HUD are restored.
            if (gc != null) gc.enabled = false;
            if (Hud.instance != null) Hud.instance.m_userHidden = true;
            main.transform.SetPositionAndRotation(pose.position, pose.rotation);
            float fov = main.fieldOfView;
            main.fieldOfView = 50f;
            yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;
            main.fieldOfView = fov;
            if (gc != null) gc.enabled = true;
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
        }

        private System.Collections.IEnumerator Shot(string name)
        {
            // Captures the current player view with the HUD included, then lets two frames pass
            // before the caller moves on.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;
        }

        private static void SavePng(Texture tex, string path)
        {
            // Copies through a temporary render texture so that a texture whose pixels the CPU
            // cannot read directly can still be saved. The previously active render texture is
            // restored and the temporary one released. If EncodePng finds no encoder, the file is
            // written empty.
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(tex, rt);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0f, 0f, tex.width, tex.height), 0, 0);
            copy.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            File.WriteAllBytes(path, EncodePng(copy));
            UnityEngine.Object.Destroy(copy);
        }

        // The image conversion module is looked up at run time so the project needs no reference to it.
        private static byte[] EncodePng(Texture2D tex)
        {
            System.Reflection.MethodInfo encode = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("EncodeToPNG", new[] { typeof(Texture2D) });
            if (encode == null) return new byte[0];
            return (byte[])encode.Invoke(null, new object[] { tex });
        }

        private static string Flat(string s)
        {
            // Turns text into one report line: newlines become '|' and null becomes "null".
            return s != null ? s.Replace('\n', '|') : "null";
        }

        // ---------- on a dedicated server: synced recipe, filling, eating and tearing down ------------------------
        private System.Collections.IEnumerator Multiplayer()
        {
            // The server lane uses god and ghost mode and sends FeedingAI traces to the report
            // like the hosted lanes do.
            Player p = Player.m_localPlayer;
            p.SetGodMode(true);
            p.SetGhostMode(true);
            FeedingAI.Trace = line => _report.Add("  ai " + line);

            Piece bowl = ZNetScene.instance.GetPrefab(Herd.Get("wolf").Prefab(Tier.Small)).GetComponent<Piece>();
            // Polls every 0.5 s, for up to 20 s, until the server's synced config changes the wolf
            // bowl's cost to ServerWolfBowlRecipe, then checks both the cost and the config value.
            float until = Time.realtimeSinceStartup + 20f;
            while (Time.realtimeSinceStartup < until && Cost(bowl) != ServerWolfBowlRecipe)
                yield return new WaitForSecondsRealtime(0.5f);
            Check("server recipe of the wolf bowl", Cost(bowl), ServerWolfBowlRecipe);
            Check("synced config value", Herd.Get("wolf").Recipes[0].Value, ServerWolfBowlRecipe);

            Vector3 site = FlatSpot(p.transform.position);
            ClearArea(site, 20f);
            Stand(p, site + new Vector3(0f, 0f, -5f));
            yield return new WaitForSecondsRealtime(3f);
            // A large wolf trough at a flat spot near the player. Filling it with 6 raw meat must
            // read back 6 after 2 s, and a hungry wolf spawned 15 s later must eat within 60 s,
            // leaving 4.
            FeedingStation trough = Place(Herd.Get("wolf"), Tier.Large, site, 0f);
            yield return new WaitForSecondsRealtime(1f);

            var inv = p.GetInventory();
            inv.RemoveAll();
            Give(inv, "RawMeat", 6);
            trough.Interact(p, false, false);
            yield return new WaitForSecondsRealtime(2f);
            Check("filled on the server", trough.Larder.Serialize(), "RawMeat:6");

            yield return new WaitForSecondsRealtime(15f);
            Character wolf = SpawnAt("Wolf", site + new Vector3(3f, 0.3f, 2.5f));
            until = Time.realtimeSinceStartup + 60f;
            while (Time.realtimeSinceStartup < until && wolf.GetComponent<Tameable>().IsHungry())
                yield return new WaitForSecondsRealtime(1f);
            Check("wolf ate on the server: hungry / larder", $"{wolf.GetComponent<Tameable>().IsHungry()} / {trough.Larder.Serialize()}", "False / RawMeat:4");

            // Tearing the trough down must drop the remaining 4 meat within 4 m horizontally,
            // counted by stack size.
            trough.GetComponent<WearNTear>().Remove(false);
            yield return new WaitForSecondsRealtime(3f);
            int onGround = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d.m_itemData.m_dropPrefab != null && d.m_itemData.m_dropPrefab.name == "RawMeat" && Utils.DistanceXZ(d.transform.position, site) < 4f)
                .Sum(d => d.m_itemData.m_stack);
            Check("torn down on the server: meat on the ground", onGround.ToString(), "4");
            Flush();
        }

        private static string Cost(Piece piece)
        {
            // Produces the same comma-joined Name:amount form as ServerWolfBowlRecipe, so the two
            // strings compare directly.
            return string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
        }
    }
}
