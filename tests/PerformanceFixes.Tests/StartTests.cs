/*
 * Two xUnit tests start the plugin host and then check the text it logged and the config it wrote.
 * Started with no companion plugins, both optional modules must report themselves off while the
 * core modules still start. Given the two companion plugin types, those modules must switch on and
 * add their own config sections.
 */
using Xunit;

namespace PerformanceFixes.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_without_companions_brings_up_every_module_and_writes_the_config()
        {
            Host.Start();
            // Advances the engine ten steps before the log is read.
            UnityEngine.Engine.Run(10);
            string log = Host.Log;
            Assert.Contains("Valheim Performance Fixes 2.2.1 (plugin version 2.2.1)", log);
            Assert.Contains("Optional module DropNSpawn Cache is off: DropNSpawn (sighsorry.DropNSpawn) is not loaded.", log);
            Assert.Contains("Optional module Riverheim Cache is off: Riverheim (dev.gurebu.riverheim.stable) is not loaded.", log);
            Assert.Contains("[WorldLoad]", log);
            Assert.Contains("[Lean] lean savings set up", log);
            // No module may report a start failure.
            Assert.DoesNotContain("failed to start", log);
            string cfg = Host.Cfg;
            Assert.Contains("[0. Mod Overlap]", cfg);
            Assert.Contains("[Spawn Budget - ", cfg);
            Assert.Contains("[Minimap Cache - ", cfg);
        }

        [Fact]
        public void Start_with_companions_adds_the_optional_modules()
        {
            Host.Start(typeof(DropNSpawn.DropNSpawnPlugin), typeof(Riverheim.RiverheimPlugin));
            string log = Host.Log;
            // Matches any module reporting itself off, so both companion types must have been
            // detected.
            Assert.DoesNotContain("is off", log);
            Assert.DoesNotContain("failed to start", log);
            Assert.Contains("DropNSpawn 1.4.8 detected", log);
            Assert.Contains("RiverheimCache patches applied", log);
            string cfg = Host.Cfg;
            Assert.Contains("[Optional - DropNSpawn Cache - ", cfg);
            Assert.Contains("[Optional - Riverheim Cache - ", cfg);
        }
    }
}
