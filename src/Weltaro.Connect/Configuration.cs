using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace Weltaro.Connect {
  public static class Configuration {
    /// <summary>
    /// Whitespace is preserved and formatting is disabled on save, so untouched parts keep their
    /// layout. An enabled udp entry pointing elsewhere is taken over only when replace is set.
    /// </summary>
    public static void Dirt(string file, string ip, int port, bool replace) {
      var document = XDocument.Load(file, LoadOptions.PreserveWhitespace);
      var platform = document.Root.Element("motion_platform");
      if (platform == null) document.Root.Add(platform = new XElement("motion_platform"));
      var udp = platform.Element("udp");
      if (udp == null) platform.Add(udp = new XElement("udp"));
      else if (!replace && (string)udp.Attribute("enabled") == "true" && ((string)udp.Attribute("ip") != ip || (string)udp.Attribute("port") != port.ToString())) throw new IOException("dirt-udp-in-use");
      udp.SetAttributeValue("enabled", "true"); udp.SetAttributeValue("extradata", "3");
      udp.SetAttributeValue("ip", ip); udp.SetAttributeValue("port", port); udp.SetAttributeValue("delay", "1");
      using (var output = new MemoryStream()) { document.Save(output, SaveOptions.DisableFormatting); Files.Atomic(file, output.ToArray()); }
    }

    public static void Wrc(string directory, string ip, int port) {
      var file = Path.Combine(directory, "config.json");
      var config = Files.Read<Dictionary<string, object>>(file);
      object value;
      var udp = (config.TryGetValue("udp", out value) ? value as Dictionary<string, object> : null) ?? new Dictionary<string, object>();
      // Earlier weltaro_v1 entries are removed so repeated runs leave exactly one. Entries of any
      // other shape are kept as they are.
      var packets = ((udp.TryGetValue("packets", out value) ? value as IEnumerable : null) ?? new object[0]).Cast<object>().Where(p => {
        var entry = p as Dictionary<string, object>; object structure;
        return entry == null || !entry.TryGetValue("structure", out structure) || !"weltaro_v1".Equals(structure);
      }).ToList();
      packets.Add(new Dictionary<string, object> { { "structure", "weltaro_v1" }, { "packet", "session_update" }, { "ip", ip }, { "port", port }, { "frequencyHz", 60 }, { "bEnabled", true } });
      udp["packets"] = packets; config["udp"] = udp;
      Files.Json(file, config);
      // The structure definition that config.json points to is written into its udp folder.
      Files.Json(Path.Combine(directory, "udp", "weltaro_v1.json"), new {
        versions = new { schema = 1, data = 3 }, id = "weltaro_v1", header = new { channels = new[] { "packet_4cc" } },
        packets = new[] { new { id = "session_update", channels = new[] { "vehicle_speed", "vehicle_engine_rpm_current", "vehicle_engine_rpm_max", "vehicle_gear_index", "vehicle_gear_index_neutral", "vehicle_gear_index_reverse", "vehicle_throttle", "vehicle_brake" } } } });
    }
  }
}
