/*
 * Tests each source made by Program.Create against named shared memory the test creates or UDP
 * datagrams it sends on loopback, comparing the exact JSON text. Read polls a source for up to
 * about two seconds. Later tests check that a ConnectSession forwards packets to a phone socket
 * and that Program.Main rejects incomplete commands.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace Weltaro.Connect.Tests
{
    public class SourceTests
    {
        /// <summary>
        /// An empty option set for sources that need no settings.
        /// </summary>
        static readonly Dictionary<string, string> None = new Dictionary<string, string>();

        /// <summary>
        /// The map stays available while the returned MemoryMappedFile is undisposed. Only the view
        /// used for writing is disposed here.
        /// </summary>
        static MemoryMappedFile Map(string name, int size, Action<MemoryMappedViewAccessor> write)
        {
            var map = MemoryMappedFile.CreateNew(name, size);
            using (var view = map.CreateViewAccessor()) write(view);
            return map;
        }

        static string Read(ISource source)
        {
            // Polls up to 100 times with a 20 ms sleep, about 2 seconds in all, and returns null
            // if no packet arrives.
            for (var i = 0; i < 100; i++)
            {
                var packet = source.Read();
                if (packet != null) return Encoding.UTF8.GetString(packet);
                Thread.Sleep(20);
            }
            return null;
        }

        /// <summary>
        /// Each send uses a fresh client on an ephemeral port.
        /// </summary>
        static void Send(byte[] data, int port)
        {
            using (var game = new UdpClient()) game.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
        }

        /// <summary>
        /// The arguments come in (index, value) pairs, and each value is written at byte 4*index.
        /// So Floats(66, 7, 20f) puts 20 at bytes 28 to 31 of a 264-byte array.
        /// </summary>
        static byte[] Floats(int count, params float[] pairs)
        {
            var data = new byte[count * 4];
            for (var i = 0; i < pairs.Length; i += 2) BitConverter.GetBytes(pairs[i + 1]).CopyTo(data, 4 * (int)pairs[i]);
            return data;
        }

        [Fact]
        public void AssettoReadsPhysicsWhileGraphicsIsLive()
        {
            // A 2 at graphics offset 4 marks the session as live.
            using (var graphics = Map("Local\\acpmf_graphics", 1024, v => v.Write(4, 2)))
            using (Map("Local\\acpmf_static", 1024, v => v.Write(412, 7800)))
            using (Map("Local\\acpmf_physics", 1024, v => { v.Write(4, 0.5f); v.Write(8, 0.25f); v.Write(16, 4); v.Write(20, 6500); v.Write(28, 180.5f); }))
            {
                using (var source = Program.Create("acc", None))
                    Assert.Equal("{\"game\":\"acc\",\"speed\":50.14,\"rpm\":6500,\"maxRpm\":7800,\"gear\":3,\"throttle\":0.5,\"brake\":0.25}", Read(source));
                // Once the graphics value is 0, a new "ac" source over the same maps returns null
                // on its first read.
                using (var view = graphics.CreateViewAccessor()) view.Write(4, 0);
                using (var source = Program.Create("ac", None)) Assert.Null(source.Read());
            }
        }

        [Fact]
        public void AutomobilistaReadsOnlyInGame()
        {
            // The counter at 8 is 2 (live). The gear of -1 must pass through unchanged.
            using (var map = Map("$pcars2$", 8192, v => { v.Write(8, 2u); v.Write(6848, 30.5f); v.Write(6852, 5400f); v.Write(6856, 8000f); v.Write(6860, 0.75f); v.Write(6864, 0.5f); v.Write(6876, -1); }))
            {
                using (var source = Program.Create("ams2", None))
                    Assert.Equal("{\"game\":\"ams2\",\"speed\":30.5,\"rpm\":5400,\"maxRpm\":8000,\"gear\":-1,\"throttle\":0.5,\"brake\":0.75}", Read(source));
                // Dropping the counter to 1 makes Read return null.
                using (var view = map.CreateViewAccessor()) view.Write(8, 1u);
                using (var source = Program.Create("ams2", None)) Assert.Null(source.Read());
            }
        }

        [Fact]
        public void IracingFindsVariablesByNameInTheNewestBuffer()
        {
            // Session text that carries the redline the source must pick out.
            var yaml = Encoding.ASCII.GetBytes("DriverInfo:\n DriverCarRedLine: 7250.000\n");
            var names = new[] { "Throttle", "Speed", "Gear", "RPM", "Brake" };
            using (Map("Local\\IRSDKMemMapFileName", 4096, v =>
            {
                // The header sets flag 1, the session text's length and offset 1024, 5 variables
                // with headers at 256, and 2 buffers.
                v.Write(4, 1); v.Write(16, yaml.Length); v.Write(20, 1024); v.Write(24, names.Length); v.Write(28, 256); v.Write(32, 2);
                v.WriteArray(1024, yaml, 0, yaml.Length);
                // Buffer 0 has tick 9 with data at 3072, and buffer 1 has tick 5 with data at
                // 2048. The source must choose buffer 0.
                v.Write(48, 9); v.Write(52, 3072); v.Write(64, 5); v.Write(68, 2048);
                for (var i = 0; i < names.Length; i++)
                {
                    // Gear is type 2 (int) and the others are type 4 (float). Each variable sits
                    // at 4*i in its buffer, in the order of names.
                    v.Write(256 + 144 * i, names[i] == "Gear" ? 2 : 4); v.Write(256 + 144 * i + 4, 4 * i);
                    var name = Encoding.ASCII.GetBytes(names[i]); v.WriteArray(256 + 144 * i + 16, name, 0, name.Length);
                }
                // The newest buffer holds the expected values. The older one holds all ones, so
                // reading it would show in the output.
                v.Write(3072, 0.5f); v.Write(3076, 41.25f); v.Write(3080, 4); v.Write(3084, 6100f); v.Write(3088, 0f);
                v.Write(2048, 1f); v.Write(2052, 1f); v.Write(2056, 1); v.Write(2060, 1f); v.Write(2064, 1f);
            }))
            using (var source = Program.Create("iracing", None))
                Assert.Equal("{\"game\":\"iracing\",\"speed\":41.25,\"rpm\":6100,\"maxRpm\":7250,\"gear\":4,\"throttle\":0.5,\"brake\":0}", Read(source));
        }

        [Fact]
        public void ScsReadsOnlyTheAskedGame()
        {
            // The flag is set and the game id at 52 is 1 (ets2). A gear of -2 must be clamped to
            // -1.
            using (Map("Local\\SCSTelemetry", 32768, v => { v.Write(0, true); v.Write(52, 1u); v.Write(508, -2); v.Write(740, 2500f); v.Write(948, 22.35f); v.Write(952, 1450f); v.Write(976, 0.42f); v.Write(980, 0f); }))
            {
                using (var source = Program.Create("ets2", None))
                    Assert.Equal("{\"game\":\"ets2\",\"speed\":22.35,\"rpm\":1450,\"maxRpm\":2500,\"gear\":-1,\"throttle\":0.42,\"brake\":0}", Read(source));
                // The ats source must reject this memory because its id is 1.
                using (var source = Program.Create("ats", None)) Assert.Null(source.Read());
            }
        }

        [Fact]
        public void RallyGamesDecodeTheNewestDatagram()
        {
            using (var source = Program.Create("dirt2", None))
            {
                // Nothing has been sent yet, so the first read returns null at once.
                Assert.Null(source.Read());
                // The fields are speed 7, throttle 29, brake 31, gear 33 set to 10 (reported as
                // -1), and RPM 37 and max 63 in rad/s. Multiplying by 30/π gives 3000 and 8000.
                Send(Floats(66, 7, 20f, 29, 1f, 31, 0.5f, 33, 10f, 37, (float)(3000 * Math.PI / 30), 63, (float)(8000 * Math.PI / 30)), 20777);
                Assert.Equal("{\"game\":\"dirt2\",\"speed\":20,\"rpm\":3000,\"maxRpm\":8000,\"gear\":-1,\"throttle\":1,\"brake\":0.5}", Read(source));
            }
            using (var source = Program.Create("eawrc", None))
            {
                // The 27-byte layout has floats at 4, 8 and 12, gear bytes at 16 to 18, throttle
                // at 19 and brake at 23.
                var data = new byte[27];
                Encoding.ASCII.GetBytes("wlt1").CopyTo(data, 0);
                BitConverter.GetBytes(12.5f).CopyTo(data, 4); BitConverter.GetBytes(4000f).CopyTo(data, 8); BitConverter.GetBytes(7500f).CopyTo(data, 12);
                // Bytes 16 and 18 are equal, so gear is -1.
                data[16] = 9; data[17] = 0; data[18] = 9;
                BitConverter.GetBytes(0.25f).CopyTo(data, 19); BitConverter.GetBytes(0f).CopyTo(data, 23);
                // Port 20778 is also the port ConfigTests expects Prepare to give the weltaro_v1
                // packet.
                Send(data, 20778);
                Assert.Equal("{\"game\":\"eawrc\",\"speed\":12.5,\"rpm\":4000,\"maxRpm\":7500,\"gear\":-1,\"throttle\":0.25,\"brake\":0}", Read(source));
            }
        }

        /// <summary>
        /// Builds a plaintext packet with the given magic and test values, then encrypts it with
        /// the same key and nonce rule as the source. Finally it writes the iv in clear at 0x40 of
        /// the ciphertext, where the source reads it.
        /// </summary>
        static byte[] Gt7(int magic)
        {
            var plain = new byte[296];
            BitConverter.GetBytes(magic).CopyTo(plain, 0);
            BitConverter.GetBytes(5200f).CopyTo(plain, 0x3C); BitConverter.GetBytes(33.5f).CopyTo(plain, 0x4C);
            BitConverter.GetBytes((short)7000).CopyTo(plain, 0x8A);
            // The low nibble of 0x53 is 3, giving gear 3. Throttle is 255/255 = 1 and brake is
            // 51/255 = 0.2.
            plain[0x90] = 0x53; plain[0x91] = 255; plain[0x92] = 51;
            const uint iv = 0x12345678;
            var salsa = new Salsa20Engine();
            salsa.Init(true, new ParametersWithIV(new KeyParameter(Encoding.ASCII.GetBytes("Simulator Interface Packet GT7 v")), BitConverter.GetBytes(iv ^ 0xDEADBEAF).Concat(BitConverter.GetBytes(iv)).ToArray()));
            var data = new byte[296];
            salsa.ProcessBytes(plain, 0, 296, data, 0);
            BitConverter.GetBytes(iv).CopyTo(data, 0x40);
            return data;
        }

        [Fact]
        public void GranTurismoSendsHeartbeatAndDecryptsPackets()
        {
            // The fake console listens on 33739, and packets for the source are sent to 33740.
            using (var console = new UdpClient(new IPEndPoint(IPAddress.Loopback, 33739)))
            using (var source = Program.Create("gt7", new Dictionary<string, string> { { "console", "127.0.0.1" }, { "interface", "127.0.0.1" } }))
            {
                console.Client.ReceiveTimeout = 2000;
                var from = new IPEndPoint(IPAddress.Any, 0);
                // This datagram is the first heartbeat, a single 'A', sent while the source is
                // constructed.
                Assert.Equal(new[] { (byte)'A' }, console.Receive(ref from));
                console.Send(Gt7(0x47375330), 296, new IPEndPoint(IPAddress.Loopback, 33740));
                Assert.Equal("{\"game\":\"gt7\",\"speed\":33.5,\"rpm\":5200,\"maxRpm\":7000,\"gear\":3,\"throttle\":1,\"brake\":0.2}", Read(source));
                // A packet whose decrypted magic is one off must be dropped on every poll.
                console.Send(Gt7(0x47375331), 296, new IPEndPoint(IPAddress.Loopback, 33740));
                Assert.Null(Read(source));
            }
        }

        [Fact]
        public void SessionStreamsThePacketToThePhone()
        {
            // The phone binds an ephemeral loopback port. The 200 ms receive timeout lets the loop
            // below retry.
            using (var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var session = new ConnectSession())
            {
                phone.Client.ReceiveTimeout = 200;
                session.Start(Game.Find("dirt2"), "127.0.0.1", ((IPEndPoint)phone.Client.LocalEndPoint).Port, () => Program.Create("dirt2", None), () => true, true);
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] received = null;
                // The datagram is resent on each try, up to 20 times, because one sent before the
                // session's source listens on 20777 is lost.
                for (var i = 0; i < 20 && received == null; i++)
                {
                    Send(Floats(66, 7, 5f, 33, 2f), 20777);
                    try { received = phone.Receive(ref from); } catch (SocketException) { }
                }
                // Gear comes from float 2, and fields left unset come out as 0.
                Assert.Equal("{\"game\":\"dirt2\",\"speed\":5,\"rpm\":0,\"maxRpm\":0,\"gear\":2,\"throttle\":0,\"brake\":0}", Encoding.UTF8.GetString(received));
                // Waits up to about a second for the session's packet count to reach 1.
                for (var i = 0; i < 50 && session.Status.Packets == 0; i++) Thread.Sleep(20);
                Assert.Equal(1, session.Status.Packets);
            }
        }

        [Fact]
        public void MainRefusesIncompleteCommands()
        {
            // The three commands lack a phone, name an unknown game, or give gt7 without a console
            // address. Each must return 1.
            Assert.Equal(1, Program.Main(new[] { "--game", "ets2" }));
            Assert.Equal(1, Program.Main(new[] { "--game", "pcars", "--phone", "127.0.0.1" }));
            Assert.Equal(1, Program.Main(new[] { "--game", "gt7", "--phone", "127.0.0.1" }));
        }
    }
}
