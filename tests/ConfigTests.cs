/*
 * Tests ConfigJournal on the rally games' config files under a fresh temp folder. Prepare must set
 * up the game's UDP output, and Restore must return the files byte for byte and drop the journal
 * entry. xUnit builds a new instance per test, and Dispose deletes that test's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Xunit;

namespace Weltaro.Connect.Tests
{
    public class ConfigTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance. It serves as the Documents root, and the journal's
        /// own data lives in its "data" subfolder.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly ConfigJournal journal;

        public ConfigTests() { journal = new ConfigJournal(Path.Combine(temp, "data")); }

        public void Dispose() { Directory.Delete(temp, true); }

        /// <summary>
        /// Writes the same hardware-settings XML, holding the given udp element, to both the normal
        /// and the VR file in dirt2's config folder, and returns their paths.
        /// </summary>
        string[] Dirt(string udp)
        {
            var directory = Game.Find("dirt2").ConfigDirectory(temp);
            Directory.CreateDirectory(directory);
            var files = new[] { "hardware_settings_config.xml", "hardware_settings_config_vr.xml" }.Select(f => Path.Combine(directory, f)).ToArray();
            foreach (var file in files)
                File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\n<hardware_settings_config version=\"57\">\n\t<motion_platform>\n\t\t<dbox enabled=\"true\" />\n\t\t" + udp + "\n\t</motion_platform>\n</hardware_settings_config>\n");
            return files;
        }

        [Fact]
        public void DirtPrepareSetsUdpInBothFilesAndRestoreGivesThemBack()
        {
            // The start state has UDP disabled on the default port 20777.
            var files = Dirt("<udp enabled=\"false\" extradata=\"0\" ip=\"127.0.0.1\" port=\"20777\" delay=\"1\" />");
            var before = files.Select(File.ReadAllBytes).ToArray();
            journal.Prepare(Game.Find("dirt2"), temp, false);
            foreach (var file in files)
            {
                var udp = XDocument.Load(file).Root.Element("motion_platform").Element("udp");
                // Both files must end up enabled with extradata 3, while ip, port and delay keep
                // their old values.
                Assert.Equal("true 3 127.0.0.1 20777 1", string.Join(" ", new[] { "enabled", "extradata", "ip", "port", "delay" }.Select(a => (string)udp.Attribute(a))));
            }
            Assert.True(journal.Restore(Game.Find("dirt2"), temp));
            // Restore must give back identical bytes, not just equivalent XML.
            Assert.Equal(before, files.Select(File.ReadAllBytes).ToArray());
            Assert.False(journal.Exists("dirt2"));
        }

        [Fact]
        public void DirtPrepareLeavesAnotherToolsUdpOutputAlone()
        {
            // UDP is already enabled on another port (20999), so Prepare must refuse with
            // "dirt-udp-in-use", change no file and record no journal entry.
            var files = Dirt("<udp enabled=\"true\" extradata=\"3\" ip=\"127.0.0.1\" port=\"20999\" delay=\"1\" />");
            var before = files.Select(File.ReadAllBytes).ToArray();
            Assert.Equal("dirt-udp-in-use", Assert.Throws<IOException>(() => journal.Prepare(Game.Find("dirt2"), temp, false)).Message);
            Assert.Equal(before, files.Select(File.ReadAllBytes).ToArray());
            Assert.False(journal.Exists("dirt2"));
        }

        [Fact]
        public void WrcPrepareAddsOurPacketAndStructureAndRestoreRemovesThem()
        {
            var directory = Game.Find("eawrc").ConfigDirectory(temp);
            Directory.CreateDirectory(directory);
            var config = Path.Combine(directory, "config.json");
            // The config already holds the game's own "wrc" packet on 20777 and a "weltaro_v1"
            // entry on port 1.
            File.WriteAllText(config, "{\"schema\":1,\"udp\":{\"packets\":[{\"structure\":\"wrc\",\"packet\":\"session_update\",\"ip\":\"127.0.0.1\",\"port\":20777,\"frequencyHz\":60,\"bEnabled\":true},{\"structure\":\"weltaro_v1\",\"packet\":\"session_update\",\"ip\":\"127.0.0.1\",\"port\":1,\"frequencyHz\":60,\"bEnabled\":true}]}}");
            var before = File.ReadAllBytes(config);
            journal.Prepare(Game.Find("eawrc"), temp, false);
            var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(config));
            var packets = ((System.Collections.IEnumerable)((Dictionary<string, object>)json["udp"])["packets"]).Cast<Dictionary<string, object>>().ToArray();
            // JavaScriptSerializer returns an int here, so schema 1 compares equal to 1.
            Assert.Equal(1, json["schema"]);
            // The wrc entry keeps 20777. The existing weltaro_v1 entry moves to 20778 instead of
            // being duplicated, leaving exactly two packets.
            Assert.Equal(new[] { "wrc:20777", "weltaro_v1:20778" }, packets.Select(p => p["structure"] + ":" + p["port"]));
            var structure = File.ReadAllText(Path.Combine(directory, "udp", "weltaro_v1.json"));
            // Prepare must also write the structure file udp/weltaro_v1.json. Only its start is
            // checked.
            Assert.StartsWith("{\"versions\":{\"schema\":1,\"data\":3},\"id\":\"weltaro_v1\",\"header\":{\"channels\":[\"packet_4cc\"]},\"packets\":[{\"id\":\"session_update\",\"channels\":[\"vehicle_speed\",", structure);
            Assert.True(journal.Restore(Game.Find("eawrc"), temp));
            // Restore must return the original config bytes and delete the structure file.
            Assert.Equal(before, File.ReadAllBytes(config));
            Assert.False(File.Exists(Path.Combine(directory, "udp", "weltaro_v1.json")));
        }
    }
}
