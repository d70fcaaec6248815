/*
 * Tests how PairTarget.Parse reads pairing input, both link form and bare address, with defaults
 * and errors. Also tests that Discovery.FromLibraries reports only games whose executable exists
 * inside Steam library folders.
 */
using System;
using System.IO;
using Xunit;

namespace Weltaro.Connect.Tests
{
    public class EngineTests
    {
        [Fact]
        public void PairTargetReadsLinksAndAddresses()
        {
            // Link query fields replace the defaults: game dirt2 over ets2, and port 53001 over
            // 53000.
            var link = PairTarget.Parse("weltaro-connect://pair?phone=192.168.1.20&game=dirt2&port=53001", Game.Find("ets2"), 53000);
            Assert.Equal(new object[] { "192.168.1.20", "dirt2", 53001 }, new object[] { link.Phone, link.GameId, link.Port });
            // A bare address has its spaces trimmed and takes the default game and port.
            var plain = PairTarget.Parse(" 10.0.0.7 ", Game.Find("ets2"), 53000);
            Assert.Equal(new object[] { "10.0.0.7", "ets2", 53000 }, new object[] { plain.Phone, plain.GameId, plain.Port });
        }

        [Fact]
        public void PairTargetRefusesPublicAddressesUnknownGamesAndBadPorts()
        {
            // A public address is refused.
            Assert.Throws<ArgumentException>(() => PairTarget.Parse("8.8.8.8", Game.Find("ets2"), 53000));
            // An unknown game id gives "pair-game".
            Assert.Equal("pair-game", Assert.Throws<ArgumentException>(() => PairTarget.Parse("weltaro-connect://pair?phone=10.0.0.7&game=pcars", Game.Find("ets2"), 53000)).Message);
            // Both a port above 65535 and a non-numeric port give "pair-port".
            Assert.Equal("pair-port", Assert.Throws<ArgumentException>(() => PairTarget.Parse("weltaro-connect://pair?phone=10.0.0.7&port=70000", Game.Find("ets2"), 53000)).Message);
            Assert.Equal("pair-port", Assert.Throws<ArgumentException>(() => PairTarget.Parse("weltaro-connect://pair?phone=10.0.0.7&port=x", Game.Find("ets2"), 53000)).Message);
        }

        [Fact]
        public void DiscoveryFindsGamesWithTheirFileInSteamLibraries()
        {
            // A fake Steam library in temp, removed in finally.
            var library = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                var common = Path.Combine(library, "steamapps", "common");
                Directory.CreateDirectory(Path.Combine(common, "American Truck Simulator", "bin", "win_x64"));
                File.WriteAllText(Path.Combine(common, "American Truck Simulator", "bin", "win_x64", "amtrucks.exe"), "");
                Directory.CreateDirectory(Path.Combine(common, "DiRT Rally 2.0"));
                File.WriteAllText(Path.Combine(common, "DiRT Rally 2.0", "dirtrally2.exe"), "");
                // The assettocorsa folder has no acs.exe, and the second library path does not
                // exist. Neither may show up, and neither may throw.
                Directory.CreateDirectory(Path.Combine(common, "assettocorsa"));
                var found = Discovery.FromLibraries(new[] { library, Path.Combine(library, "missing") });
                // Only ats and dirt2 are found, in that order.
                Assert.Equal(new[] { "ats", "dirt2" }, found.Keys);
                // The value is the game's folder, not the executable's path.
                Assert.Equal(Path.Combine(common, "DiRT Rally 2.0"), found["dirt2"]);
            }
            finally { Directory.Delete(library, true); }
        }
    }
}
