/*
 * Tests the GameSetup helper and TruckPlugin on a fake ETS2 install in temp. The constructor lays
 * down the executable, a backup of an earlier plugin named with its hash, and a receipt recording
 * the pinned installed hash and the earlier hash, with no scs-telemetry.dll present. Dispose
 * removes the whole unique parent folder.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Weltaro.Connect.Tests
{
    public class GameSetupTests : IDisposable
    {
        /// <summary>
        /// The root sits inside a unique temp folder, which Dispose deletes as a whole.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Euro Truck Simulator 2");
        readonly string plugins;
        readonly byte[] earlier = Encoding.ASCII.GetBytes("earlier telemetry plugin");

        public GameSetupTests()
        {
            plugins = Path.Combine(root, "bin", "win_x64", "plugins");
            Directory.CreateDirectory(plugins);
            File.WriteAllText(Path.Combine(root, "bin", "win_x64", "eurotrucks2.exe"), "");
            var hash = Files.Hash(earlier);
            File.WriteAllBytes(Path.Combine(plugins, "scs-telemetry.before-weltaro." + hash + ".dll"), earlier);
            // The receipt ties the backup file name to the earlier plugin's hash and marks the
            // installed plugin as the pinned build.
            Files.Json(Path.Combine(plugins, "weltaro-connect.plugin.json"), new ScsReceipt { GameId = "ets2", InstalledHash = TruckPlugin.Sha256, PreviousHash = hash, BackupFile = "scs-telemetry.before-weltaro." + hash + ".dll" });
        }

        public void Dispose() { Directory.Delete(Path.GetDirectoryName(root), true); }

        [Fact]
        public void HelperRestoresTheEarlierPlugin()
        {
            Assert.Equal(0, GameSetup.Main(new[] { "--restore-scs", "ets2", root }));
            // Afterwards only scs-telemetry.dll remains; the backup and the receipt are gone.
            Assert.Equal(new[] { Path.Combine(plugins, "scs-telemetry.dll") }, Directory.GetFiles(plugins));
            Assert.Equal(earlier, File.ReadAllBytes(Path.Combine(plugins, "scs-telemetry.dll")));
        }

        [Fact]
        public void HelperKeepsAPluginChangedAfterSetup()
        {
            // A different dll now sits where the plugin goes, so both the ets2 and the ats runs
            // must exit with 1.
            File.WriteAllText(Path.Combine(plugins, "scs-telemetry.dll"), "someone else's plugin");
            Assert.Equal(1, GameSetup.Main(new[] { "--restore-scs", "ets2", root }));
            Assert.Equal(1, GameSetup.Main(new[] { "--restore-scs", "ats", root }));
            Assert.Equal("someone else's plugin", File.ReadAllText(Path.Combine(plugins, "scs-telemetry.dll")));
            // Three files remain: the changed dll, the backup and the receipt.
            Assert.Equal(3, Directory.GetFiles(plugins).Length);
        }

        [Fact]
        public void InstallRefusesBytesThatAreNotThePinnedPlugin()
        {
            // Install gets bytes that don't match the pinned hash. It must throw "plugin-hash"
            // before creating the plugins folder.
            Directory.Delete(plugins, true);
            Assert.Equal("plugin-hash", Assert.Throws<InvalidDataException>(() => TruckPlugin.Install(Game.Find("ets2"), root, earlier)).Message);
            Assert.False(Directory.Exists(plugins));
        }
    }
}
