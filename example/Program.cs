// The start: plays BepInEx's and the game's part, and then what a player does first with a wolf bowl.
// dotnet run --project example [config folder] [--starborn]
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using FeedingTroughs;
using FeedingTroughs.Gameplay;
using UnityEngine;

var configDir = args.FirstOrDefault(a => !a.StartsWith("-") && a != SaveDir())
                ?? Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
string SaveDir() { int i = Array.IndexOf(args, "-savedir"); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }

// BepInEx: the chainloader loads Jotunn, Starborn Breeding when asked for, then FeedingTroughs.
var plugins = new[] { typeof(Jotunn.Main), typeof(FeedingTroughsPlugin) };
if (args.Contains("--starborn")) plugins = plugins.Append(typeof(StarbornBreeding.StarbornBreedingPlugin)).ToArray();
Chainloader.Load(configDir, plugins);
Console.WriteLine($"Loaded {string.Join(", ", Chainloader.PluginInfos.Values.Select(i => i.Metadata.Name + " " + i.Metadata.Version))}; " +
                  $"settings in {FeedingTroughsPlugin.Instance.Config.ConfigFilePath}; " +
                  $"{HarmonyLib.Harmony.GetAllPatchedMethods().Count()} game methods patched");

// The game: its content, the world, the local player.
VanillaContent.Load();
VanillaContent.StartWorld();
Engine.Step();

if (UnityEngine.Object.FindFirstObjectByType<FeedingTroughs.Dev.SelfTest>() != null)
{
    for (int frame = 0; frame < 100000 && !Application.QuitRequested; frame++) Engine.Step(0.05f);
    Console.WriteLine(Application.QuitRequested ? "Self test ended." : "Self test did not end.");
    return;
}

var player = Player.m_localPlayer;
var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
Console.WriteLine($"{hammer.m_pieces.Count(p => p.name.StartsWith("piece_ft_"))} station pieces in the Hammer's {Pieces.Category} category");

// A wolf bowl placed three metres ahead, filled with E from an inventory holding raw meat.
var bowl = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_ft_wolf_small"), new Vector3(0f, 0f, 3f), Quaternion.identity)
    .GetComponent<FeedingStation>();
player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("RawMeat"), 10);
Engine.Step();
Console.WriteLine("\nThe empty bowl:\n" + Plain(bowl.GetHoverText()));
bowl.Interact(player, false, false);
Console.WriteLine("\nE: " + player.m_messages.Last());
Engine.Step();
Console.WriteLine("\nThe filled bowl:\n" + Plain(bowl.GetHoverText()));

// A tame, hungry wolf a few metres away.
var wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), new Vector3(6f, 0f, 3f), Quaternion.identity).GetComponent<Character>();
wolf.SetTamed(true);
string before = bowl.Larder.Serialize();
FeedingAI.Served = (ai, station) => Console.WriteLine($"\n{Utils.GetPrefabName(ai.gameObject)} ate at {Utils.GetPrefabName(station.gameObject)} " +
                                                       $"after {Time.time:0.0} s of game time");
var tame = wolf.GetComponent<Tameable>();
Console.WriteLine($"\nA tame wolf, hungry: {tame.IsHungry()}, {Utils.DistanceXZ(wolf.transform.position, bowl.transform.position):0.0} m from the bowl");
for (int frame = 0; frame < 3000 && tame.IsHungry(); frame++) Engine.Step();
Console.WriteLine($"The wolf, hungry: {tame.IsHungry()}; the bowl's larder {before} -> {bowl.Larder.Serialize()}");
Engine.Run(1f);
Console.WriteLine("\nThe bowl afterwards:\n" + Plain(bowl.GetHoverText()));

static string Plain(string text) => Regex.Replace(text, "<[^>]+>", "");
