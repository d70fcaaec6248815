/*
 * Helpers shared by sources and callers: validating a dotted IPv4 string as a private address, and
 * serialising one telemetry sample to UTF-8 JSON.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Weltaro.Connect {
  public static class Wire {
    public static IPAddress PrivateAddress(string address, bool allowLoopback) {
      var parts = address == null ? new string[0] : address.Split('.');
      if (parts.Length != 4 || parts.Any(p => p.Length < 1 || p.Length > 3 || !p.All(c => c >= '0' && c <= '9') || int.Parse(p) > 255)) throw new ArgumentException("private-address");
      var b = parts.Select(Byte.Parse).ToArray();
      // Accepts 10.x, 172.16 to 172.31, and 192.168, plus 127.x only when allowLoopback is set.
      if (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168) || (allowLoopback && b[0] == 127)) return new IPAddress(b);
      throw new ArgumentException("private-address");
    }

    public static byte[] Packet(string game, double speed, double rpm, double maxRpm, int gear, double throttle, double brake) {
      // Speed, throttle and brake are rounded to 2 decimals and RPM values to whole numbers.
      // Property order follows the anonymous type, which the tests compare as exact strings.
      return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new {
        game, speed = Math.Round(speed, 2), rpm = Math.Round(rpm), maxRpm = Math.Round(maxRpm), gear,
        throttle = Math.Round(throttle, 2), brake = Math.Round(brake, 2) }));
    }
  }
}
