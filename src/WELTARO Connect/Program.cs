/*
 * Relays game telemetry to a phone over UDP from the command line. Main parses --key value pairs,
 * checks the game ID and phone address, and picks a port. It then polls a game-specific source
 * about every 33 ms and sends each payload that differs from the last one sent. The source is
 * created lazily and disposed in three cases: the watched game process is not running, the payload
 * has not changed for 2 seconds, or reading throws FileNotFoundException. It is then recreated on
 * a later pass. Ctrl+C ends the loop; the exit code is 0 after a normal stop and 1 after any
 * error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Weltaro.Connect
{
    public static class Program
    {
        /// <summary>
        /// Main accepts only the IDs in this list, and each of them has a branch in Create.
        /// </summary>
        public static readonly string[] Games = { "ac", "acc", "ams2", "iracing", "ets2", "ats", "gt7", "dirt2", "eawrc" };

        /// <summary>
        /// ac and acc share one source class selected by a flag, and so do ets2 and ats. gt7 needs
        /// "console" and "interface" options, and any other ID throws.
        /// </summary>
        public static ISource Create(string game, IDictionary<string, string> options)
        {
            if (game == "ac" || game == "acc")
                return new AssettoSource(game == "acc", "Local\\");
            if (game == "ams2")
                return new AutomobilistaSource("$pcars2$");
            if (game == "iracing")
                return new IracingSource("Local\\IRSDKMemMapFileName");
            if (game == "ets2" || game == "ats")
                return new ScsSource(game == "ats", "Local\\SCSTelemetry");
            // These ports match the default ports Main picks for the same games.
            if (game == "dirt2" || game == "eawrc")
                return new RallySource(game == "eawrc", game == "dirt2" ? 20777 : 20778);
            if (game == "gt7")
            {
                if (!options.ContainsKey("console") || !options.ContainsKey("interface"))
                    throw new ArgumentException("GT7 needs console and local interface addresses");
                return new GranTurismoSource(options["console"], options["interface"], 33739, 33740);
            }
            throw new ArgumentException("Unsupported game");
        }

        /// <summary>
        /// Only ac and acc are checked by process name. Every other game returns true, so for those
        /// games a missing game shows up only through the source. The finally block disposes the
        /// Process objects even when the method returns early.
        /// </summary>
        static bool Running(string game)
        {
            var names = game == "ac" ? new[] { "acs", "acs_x86" }
                : game == "acc" ? new[] { "AC2-Win64-Shipping" }
                : new string[0];
            if (names.Length == 0) return true;
            foreach (var name in names)
            {
                var processes = Process.GetProcessesByName(name);
                try { if (processes.Length > 0) return true; }
                finally { foreach (var process in processes) process.Dispose(); }
            }
            return false;
        }

        /// <summary>
        /// A null on either side counts as different, so the first non-null payload is always sent
        /// while lastPayload is still null.
        /// </summary>
        static bool Same(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        public static int Main(string[] args)
        {
            try
            {
                var options = new Dictionary<string, string>();
                for (var i = 0; i < args.Length; i += 2)
                {
                    if (i + 1 >= args.Length || !args[i].StartsWith("--"))
                        throw new ArgumentException("Use --game ID --phone IPv4 [--port N]");
                    options.Add(args[i].Substring(2), args[i + 1]);
                }
                if (!options.ContainsKey("game") || !options.ContainsKey("phone") || Array.IndexOf(Games, options["game"]) < 0)
                    throw new ArgumentException("Choose a supported game and phone IPv4");
                var game = options["game"];
                var phone = Wire.PrivateAddress(options["phone"], true);
                // The default port is 20777 for dirt2, 20778 for eawrc and 53000 otherwise. A
                // non-numeric port makes int.Parse throw, which the outer catch turns into exit
                // code 1.
                var port = options.ContainsKey("port") ? int.Parse(options["port"])
                    : game == "dirt2" ? 20777 : game == "eawrc" ? 20778 : 53000;
                if (port < 1 || port > 65535) throw new ArgumentException("Invalid port");

                using (var udp = new UdpClient())
                {
                    var destination = new IPEndPoint(phone, port);
                    ISource source = null;
                    var stopping = false;
                    byte[] lastPayload = null;
                    var lastChange = DateTime.UtcNow;
                    // Cancelling the event keeps the process alive, so the loop ends normally and
                    // the finally block disposes the source.
                    Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopping = true; };
                    Console.WriteLine("WELTARO Connect core: " + game + " -> " + phone + ":" + port);
                    try
                    {
                        while (!stopping)
                        {
                            try
                            {
                                // While the game is not running, the source is dropped and the
                                // check repeats every 500 ms.
                                if (!Running(game))
                                {
                                    if (source != null) source.Dispose();
                                    source = null;
                                    Thread.Sleep(500);
                                    continue;
                                }
                                if (source == null) source = Create(game, options);
                                var payload = source.Read();
                                // A null payload means there is nothing to send, and a repeat of
                                // the last payload is skipped.
                                if (payload != null && !Same(lastPayload, payload))
                                {
                                    udp.Send(payload, payload.Length, destination);
                                    lastPayload = payload;
                                    lastChange = DateTime.UtcNow;
                                }
                                // After 2 seconds without a change, the source is disposed and
                                // recreated on the next pass. lastPayload is kept, so an identical
                                // payload from the new source is still not resent.
                                if ((DateTime.UtcNow - lastChange).TotalSeconds >= 2)
                                {
                                    source.Dispose();
                                    source = null;
                                    lastChange = DateTime.UtcNow;
                                }
                                // A 33 ms pause gives roughly 30 polls per second.
                                Thread.Sleep(33);
                            }
                            catch (FileNotFoundException)
                            {
                                // A missing source is dropped and retried after 500 ms.
                                if (source != null) source.Dispose();
                                source = null;
                                Thread.Sleep(500);
                            }
                        }
                    }
                    finally { if (source != null) source.Dispose(); }
                }
                return 0;
            }
            catch (Exception error)
            {
                // Any failure, including a bad argument, prints only the exception message to
                // standard error.
                Console.Error.WriteLine(error.Message);
                return 1;
            }
        }
    }
}
