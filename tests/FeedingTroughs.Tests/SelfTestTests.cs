/*
 * Checks both ways the self test starts: in this process, with TROUGHS_SELFTEST set but no
 * -savedir, it must refuse and log why. Then the example host runs as a child process, once plain
 * and once with TROUGHS_SELFTEST_WORLD set, and the test reads the report.txt it writes to the
 * folder given.
 */
using System;
using System.Diagnostics;
using System.IO;
using FeedingTroughs.Dev;
using UnityEngine;
using Xunit;

namespace FeedingTroughs.Tests
{
    [Collection("Game")]
    public class SelfTestTests
    {
        private readonly GameFixture _game;
        public SelfTestTests(GameFixture game) { _game = game; }

        [Fact]
        public void SelfTestRefusesWithoutSaveDirAndWithItWritesItsReport()
        {
            var dir = Path.Combine(_game.ConfigDir, "selftest");
            Environment.SetEnvironmentVariable("TROUGHS_SELFTEST", dir);
            var host = new GameObject("host");
            try { SelfTest.TryStart(host); }
            finally { Environment.SetEnvironmentVariable("TROUGHS_SELFTEST", null); }
            // No SelfTest component means it refused.
            Assert.Null(host.GetComponent<SelfTest>());
            Assert.Contains("Self test needs -savedir <scratch folder>; not starting it.", _game.Log);

            var run = new ProcessStartInfo("dotnet", $"Example.dll \"{Path.Combine(_game.ConfigDir, "example")}\" -savedir \"{Path.Combine(dir, "save")}\"")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
            };
            run.Environment["TROUGHS_SELFTEST"] = dir;
            using var example = Process.Start(run);
            // All output is read before WaitForExit, so a full output pipe cannot hold the child
            // up.
            string said = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            Assert.Contains("Self test ended.", said);
            Assert.True(File.Exists(Path.Combine(dir, "report.txt")));

            // the farm lane: the full bowl passed over, and meals counted at the station held by another player only
            run.Environment["TROUGHS_SELFTEST_WORLD"] = "1";
            using var farm = Process.Start(run);
            farm.StandardOutput.ReadToEnd();
            farm.WaitForExit();
            string report = File.ReadAllText(Path.Combine(dir, "report.txt"));
            Assert.Contains("PASS near bowl full of animals, wolf ate at: far bowl", report);
            Assert.Contains("PASS not the owner: meals / larder / wolf hungry", report);
            Assert.DoesNotContain("FAIL ", report);
        }
    }
}
