/*
 * Checks that Wire.PrivateAddress returns dotted private IPv4 addresses unchanged by ToString and
 * throws ArgumentException for other input.
 */
using System;
using Xunit;

namespace Weltaro.Connect.Tests
{
    public class WireTests
    {
        [Fact]
        public void PrivateAddressAcceptsOnlyPrivateDottedIPv4()
        {
            Assert.Equal("10.0.0.2", Wire.PrivateAddress("10.0.0.2", false).ToString());
            Assert.Equal("172.31.255.1", Wire.PrivateAddress("172.31.255.1", false).ToString());
            Assert.Equal("192.168.1.20", Wire.PrivateAddress("192.168.1.20", false).ToString());
            // Loopback passes only when the second argument is true; the same address with false
            // is expected to throw below.
            Assert.Equal("127.0.0.1", Wire.PrivateAddress("127.0.0.1", true).ToString());
            // Rejected cases include addresses just outside the 172.16/12 and 192.168/16 blocks,
            // out-of-range or extra octets, hex notation, IPv6, hostnames and trailing whitespace.
            foreach (var bad in new[] { null, "", "127.0.0.1", "8.8.8.8", "172.32.0.1", "192.169.0.1", "10.0.0", "10.0.0.256", "10.0.0.-1", "10.0.0.1.2", "phone.local", "::1", "0x0a.0.0.1", "10.0.0.1 " })
                Assert.Throws<ArgumentException>(() => Wire.PrivateAddress(bad, false));
        }
    }
}
