/*
 * Telemetry sources that each turn one game's live data into a JSON packet through Wire.Packet, or
 * return null when there is no usable data. Mapped sources open named shared memory read-only and
 * read values at fixed byte offsets. UDP sources bind a local socket, drain the queued datagrams
 * and decode only the newest long-enough one. Callers poll Read repeatedly. Dispose releases the
 * maps or closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Weltaro.Connect
{
    public abstract class MappedSource : ISource
    {
        /// <summary>
        /// Every map and view this source opens is kept here, so Dispose can release all of them,
        /// including those opened before a later Map call failed.
        /// </summary>
        readonly List<IDisposable> open = new List<IDisposable>();

        protected MemoryMappedViewAccessor Map(string name)
        {
            try
            {
                var file = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
                open.Add(file);
                // A size of 0 maps the whole file from offset 0.
                var view = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                open.Add(view);
                return view;
            }
            catch { Dispose(); throw; }
        }

        public abstract byte[] Read();

        public void Dispose()
        {
            foreach (var item in open) item.Dispose();
            // Clearing the list makes a second Dispose call do nothing.
            open.Clear();
        }
    }

    public sealed class AssettoSource : MappedSource
    {
        readonly bool acc;
        readonly MemoryMappedViewAccessor physics, graphics, statics;

        public AssettoSource(bool acc, string prefix)
        {
            this.acc = acc;
            physics = Map(prefix + "acpmf_physics");
            graphics = Map(prefix + "acpmf_graphics");
            statics = Map(prefix + "acpmf_static");
        }

        public override byte[] Read()
        {
            // A zero int at graphics offset 4 means no packet. The tests write 2 there for a live
            // session.
            if (graphics.ReadInt32(4) == 0) return null;
            // Speed is divided by 3.6, the km/h to m/s factor, so 180.5 becomes 50.14. Gear is
            // stored one higher than sent, so 4 becomes 3. Max RPM comes from the static map.
            return Wire.Packet(acc ? "acc" : "ac", physics.ReadSingle(28) / 3.6, physics.ReadInt32(20), statics.ReadInt32(412),
                physics.ReadInt32(16) - 1, physics.ReadSingle(4), physics.ReadSingle(8));
        }
    }

    public sealed class AutomobilistaSource : MappedSource
    {
        readonly MemoryMappedViewAccessor view;

        public AutomobilistaSource(string name) { view = Map(name); }

        public override byte[] Read()
        {
            // A value below 2 at offset 8 yields no packet. The tests use 2 for live data and 1
            // for not.
            if (view.ReadUInt32(8) < 2) return null;
            // Throttle is read at 6864 and brake at 6860, which is the reverse of their offset
            // order. Gear is passed through unchanged.
            return Wire.Packet("ams2", view.ReadSingle(6848), view.ReadSingle(6852), view.ReadSingle(6856),
                view.ReadInt32(6876), view.ReadSingle(6864), view.ReadSingle(6860));
        }
    }

    public sealed class IracingSource : MappedSource
    {
        readonly MemoryMappedViewAccessor view;

        public IracingSource(string name) { view = Map(name); }

        /// <summary>
        /// Reads a fixed-length field and cuts it at the first zero byte. The whole length is
        /// decoded as UTF-8 only when no zero is present.
        /// </summary>
        string Text(long offset, int length)
        {
            var bytes = new byte[length];
            view.ReadArray(offset, bytes, 0, length);
            var end = Array.IndexOf(bytes, (byte)0);
            return Encoding.UTF8.GetString(bytes, 0, end < 0 ? length : end);
        }

        public override byte[] Read()
        {
            // Bit 0 of the int at offset 4 must be set, or there is no packet.
            if ((view.ReadInt32(4) & 1) == 0) return null;
            // The buffer count is at offset 32, and each buffer has a 16-byte record from offset
            // 48. The buffer whose first int is largest is chosen. With ticks 9 and 5, buffer 0
            // wins. A count of 0 makes First throw.
            var buffer = Enumerable.Range(0, view.ReadInt32(32)).OrderByDescending(i => view.ReadInt32(48 + 16 * i)).First();
            var data = view.ReadInt32(52 + 16 * buffer);
            var vars = new Dictionary<string, double>();
            // The variable count is at 24 and the first header offset at 28. Each header is 144
            // bytes: the type at +0, the offset into the buffer's data at +4, and the name in 32
            // bytes at +16.
            for (int i = 0, count = view.ReadInt32(24), header = view.ReadInt32(28); i < count; i++, header += 144)
            {
                var type = view.ReadInt32(header);
                var offset = data + view.ReadInt32(header + 4);
                // Type 2 is read as an int and type 4 as a float. Any other type stores 0. A
                // repeated name keeps the later header's value.
                vars[Text(header + 16, 32)] = type == 2 ? view.ReadInt32(offset) : type == 4 ? view.ReadSingle(offset) : 0;
            }
            // The session text lies at the offset stored at 20, with the length stored at 16. The
            // redline number is parsed with the invariant culture, so "7250.000" gives 7250. If it
            // is absent, 0 is used.
            var redline = Regex.Match(Text(view.ReadInt32(20), view.ReadInt32(16)), @"DriverCarRedLine:\s*([0-9.]+)");
            // The indexer throws KeyNotFoundException if any of these five names is missing from
            // the headers.
            return Wire.Packet("iracing", vars["Speed"], vars["RPM"],
                redline.Success ? Double.Parse(redline.Groups[1].Value, CultureInfo.InvariantCulture) : 0,
                (int)vars["Gear"], vars["Throttle"], vars["Brake"]);
        }
    }

    public sealed class ScsSource : MappedSource
    {
        readonly bool ats;
        readonly MemoryMappedViewAccessor view;

        public ScsSource(bool ats, string name)
        {
            this.ats = ats;
            view = Map(name);
        }

        public override byte[] Read()
        {
            // The flag at 0 must be true, and the uint at 52 must be 2 for ats or 1 for ets2. An
            // ets2 source therefore returns null for ats memory, and the other way round.
            if (!view.ReadBoolean(0) || view.ReadUInt32(52) != (ats ? 2u : 1u)) return null;
            // Math.Max clamps any gear below -1 to -1, so -2 is sent as -1.
            return Wire.Packet(ats ? "ats" : "ets2", view.ReadSingle(948), view.ReadSingle(952), view.ReadSingle(740),
                Math.Max(view.ReadInt32(508), -1), view.ReadSingle(976), view.ReadSingle(980));
        }
    }

    public abstract class UdpSource : ISource
    {
        protected readonly UdpClient Udp;

        /// <summary>
        /// The socket binds in the constructor, so a port already in use makes construction throw.
        /// </summary>
        protected UdpSource(IPAddress address, int port) { Udp = new UdpClient(new IPEndPoint(address, port)); }

        /// <summary>
        /// Receives only while data is Available, so it never blocks. It drains every queued
        /// datagram, drops those shorter than length, and returns the last one kept, or null if
        /// none.
        /// </summary>
        protected byte[] Newest(int length)
        {
            byte[] newest = null;
            while (Udp.Available > 0)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var data = Udp.Receive(ref from);
                if (data.Length >= length) newest = data;
            }
            return newest;
        }

        public abstract byte[] Read();

        public void Dispose() { Udp.Close(); }
    }

    public sealed class RallySource : UdpSource
    {
        readonly bool eawrc;

        public RallySource(bool eawrc, int port) : base(IPAddress.Loopback, port) { this.eawrc = eawrc; }

        public override byte[] Read()
        {
            // The minimum lengths are 27 bytes for eawrc and 264 bytes (66 floats) for dirt2.
            var data = Newest(eawrc ? 27 : 264);
            if (data == null) return null;
            if (eawrc)
            {
                var index = data[16];
                // Gear comes from bytes 16, 17 and 18. It is -1 when byte 16 equals byte 18,
                // checked first, then 0 when byte 16 equals byte 17, else byte 16 itself. With 9,
                // 0, 9 the gear is -1.
                return Wire.Packet("eawrc", BitConverter.ToSingle(data, 4), BitConverter.ToSingle(data, 8), BitConverter.ToSingle(data, 12),
                    index == data[18] ? -1 : index == data[17] ? 0 : index, BitConverter.ToSingle(data, 19), BitConverter.ToSingle(data, 23));
            }
            // The dirt2 layout is 4-byte floats, so field i starts at byte 4*i.
            Func<int, float> value = i => BitConverter.ToSingle(data, 4 * i);
            var gear = (int)value(33);
            // RPM and max RPM are multiplied by 30/π to convert rad/s to rev/min; 3000π/30 gives
            // back 3000. A gear of 10 or below 0 becomes -1.
            return Wire.Packet("dirt2", value(7), value(37) * 30 / Math.PI, value(63) * 30 / Math.PI,
                gear == 10 || gear < 0 ? -1 : gear, value(29), value(31));
        }
    }

    public sealed class GranTurismoSource : UdpSource
    {
        /// <summary>
        /// These 32 ASCII bytes form the 256-bit Salsa20 key.
        /// </summary>
        static readonly byte[] Key = Encoding.ASCII.GetBytes("Simulator Interface Packet GT7 v");
        readonly IPEndPoint console;
        /// <summary>
        /// Holds the UTC time of the last heartbeat sent.
        /// </summary>
        DateTime heartbeat;

        /// <summary>
        /// Both addresses must pass PrivateAddress, with loopback allowed. The socket binds to the
        /// local address, and the first heartbeat goes out during construction.
        /// </summary>
        public GranTurismoSource(string console, string local, int consolePort, int port) : base(Wire.PrivateAddress(local, true), port)
        {
            this.console = new IPEndPoint(Wire.PrivateAddress(console, true), consolePort);
            Heartbeat();
        }

        void Heartbeat()
        {
            Udp.Send(new[] { (byte)'A' }, 1, console);
            heartbeat = DateTime.UtcNow;
        }

        public override byte[] Read()
        {
            // The heartbeat is resent once a second or more has passed. This happens only when
            // Read is called.
            if ((DateTime.UtcNow - heartbeat).TotalSeconds >= 1) Heartbeat();
            var data = Newest(296);
            if (data == null) return null;
            // The uint at 0x40 of the received bytes builds the 8-byte nonce: the bytes of it XOR
            // a fixed constant, then its own bytes.
            var iv = BitConverter.ToUInt32(data, 0x40);
            var salsa = new Salsa20Engine();
            salsa.Init(false, new ParametersWithIV(new KeyParameter(Key), BitConverter.GetBytes(iv ^ 0xDEADBEAF).Concat(BitConverter.GetBytes(iv)).ToArray()));
            var plain = new byte[296];
            salsa.ProcessBytes(data, 0, 296, plain, 0);
            // The decrypted first int must equal the fixed magic value, or the packet is dropped.
            // A wrong key or nonce also fails here.
            if (BitConverter.ToInt32(plain, 0) != 0x47375330) return null;
            // Gear is the low nibble of byte 0x90: 0 becomes -1, 15 becomes 0, and others pass
            // through, so 0x53 gives 3. Throttle and brake are bytes scaled by 1/255, so 51 gives
            // 0.2.
            var gear = plain[0x90] & 15;
            return Wire.Packet("gt7", BitConverter.ToSingle(plain, 0x4C), BitConverter.ToSingle(plain, 0x3C), BitConverter.ToInt16(plain, 0x8A),
                gear == 0 ? -1 : gear == 15 ? 0 : gear, plain[0x91] / 255.0, plain[0x92] / 255.0);
        }
    }
}
