/*
 * Tests DiscoveryProtocol in two ways: GetBroadcastAddress by plain arithmetic, and scanning and
 * both set-IP forms against DeviceStub.Device instances bound to UDP port 33000 on this machine.
 * The LanTests constructor checks the machine's addresses before any test sends anything. Scan
 * hooks a handler, scans for 1.2 seconds and always stops the scan and unhooks the handler. It
 * returns the last report per MAC, and each test disposes its devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using DeviceStub;
using Xunit;
using Status = PelveNo.DiscoveryProtocol.ResponseStatus.StatusCodes;

namespace PelveNo.Tests
{
    public class BroadcastAddressTests
    {
        [Fact]
        public void GetBroadcastAddress_SetsTheHostBitsOfTheMask()
        {
            Assert.Equal(IPAddress.Parse("192.168.1.255"),
                DiscoveryProtocol.GetBroadcastAddress(IPAddress.Parse("192.168.1.77"), IPAddress.Parse("255.255.255.0")));
            Assert.Equal(IPAddress.Parse("10.1.31.255"),
                DiscoveryProtocol.GetBroadcastAddress(IPAddress.Parse("10.1.17.5"), IPAddress.Parse("255.255.240.0")));
        }
    }

    // These tests broadcast: they run only inside the stand-in LAN of stubs/lan.sh (10.77.0.0/24).
    public class LanTests
    {
        private static readonly IPAddress Mask = IPAddress.Parse("255.255.255.0");
        private static readonly IPAddress Gateway = IPAddress.Parse("10.77.0.1");
        private readonly List<string> messages = new List<string>();
        private readonly DiscoveryProtocol protocol = new DiscoveryProtocol();

        public LanTests()
        {
            // Collects every IPv4 address on interfaces that are not down, apart from loopback and
            // 10.77.0.x; any such address makes the constructor throw, which fails each test of
            // this class.
            string[] outside = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus != OperationalStatus.Down)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => a.Address))
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) &&
                    !a.GetAddressBytes().Take(3).SequenceEqual(new byte[] { 10, 77, 0 }))
                .Select(a => a.ToString()).ToArray();
            if (outside.Length > 0)
                throw new InvalidOperationException("Not run through stubs/lan.sh: a broadcast would leave the machine on " +
                    string.Join(", ", outside) + ", outside 10.77.0.0/24.");
            // The list is locked on each add, so concurrent debug messages cannot corrupt it.
            protocol.MessageDebug += m => { lock (messages) messages.Add(m); };
        }

        private static Device NewDevice(int n, string name, string password)
        {
            return new Device(PhysicalAddress.Parse("02-00-00-00-00-0" + n), (byte)(10 + n), (byte)(20 + n),
                IPAddress.Parse("10.77.0.1" + n), Mask, Gateway, n == 2, name, "BMZ " + n, "OKZ/" + n, "admin", password);
        }

        private Dictionary<string, DiscoveryProtocol.ResponseDiscovery> Scan(Action whileScanning = null)
        {
            var found = new Dictionary<string, DiscoveryProtocol.ResponseDiscovery>();
            // PhysicalAddress.ToString gives bare hex such as "020000000001"; a device that
            // reports again overwrites its entry.
            Action<DiscoveryProtocol.ResponseDiscovery> onDevice = d => { lock (found) found[d.MAC.ToString()] = d; };
            protocol.DeviceReceived += onDevice;
            protocol.StartScan();
            try
            {
                // whileScanning runs after the 1.2 seconds, while the scan is still running.
                Thread.Sleep(1200);
                if (whileScanning != null)
                    whileScanning();
            }
            finally
            {
                // This is in finally so that a failing assert in whileScanning still stops the
                // scan and removes the handler; otherwise the next Scan could not start, and old
                // handlers would pile up.
                protocol.StopScan();
                protocol.DeviceReceived -= onDevice;
            }
            return found;
        }

        [Fact]
        public void StartScan_ReportsEveryDeviceUntilStopScan()
        {
            using (NewDevice(1, "Halle Süd 1", "secret"))
            using (NewDevice(2, "Lager", "secret"))
            {
                int reports = 0;
                // This counts every report, repeats included; Interlocked keeps concurrent
                // increments from being lost.
                protocol.DeviceReceived += d => Interlocked.Increment(ref reports);
                var found = Scan(() =>
                    Assert.Equal("Scanning already started!", Assert.Throws<Exception>(() => protocol.StartScan()).Message));
                // If no new report arrives in the 600 ms after StopScan, the scan really stopped.
                int reportsAtStop = reports;
                Thread.Sleep(600);

                Assert.Equal(reportsAtStop, reports);
                Assert.Equal(new[] { "020000000001", "020000000002" }, found.Keys.OrderBy(k => k));
                var d1 = found["020000000001"];
                Assert.Equal("Halle Süd 1", d1.Name);
                Assert.Equal("BMZ 1", d1.BMZ);
                Assert.Equal("OKZ/1", d1.OKZ);
                Assert.Equal(new object[] { (byte)11, (byte)21, IPAddress.Parse("10.77.0.11"), Mask, Gateway, false },
                    new object[] { d1.Type, d1.Version, d1.IP, d1.Netmask, d1.Gateway, d1.DHCP });
                Assert.True(found["020000000002"].DHCP);
                Assert.Equal(IPAddress.Parse("10.77.0.1"), d1.LocalIP);
                Assert.Equal(Mask, d1.LocalNetmask);
                Assert.Contains("Scanning...", messages);
            }
        }

        [Fact]
        public void SetIPNew_ChangesOnlyTheDeviceWithThatMacAndOnlyWithItsPassword()
        {
            using (Device device1 = NewDevice(1, "One", "secret"))
            using (NewDevice(2, "Two", "secret"))
            {
                IPAddress newIP = IPAddress.Parse("10.77.0.50");
                // Each device answers the new form only when bytes 4 to 9 match its MAC, so device
                // 2 ignores it and keeps 10.77.0.12. Device 1 compares "admin", padded to 16
                // bytes, and the MD5 of "secret".
                Assert.Equal(Status.OK, protocol.SetIPNew(device1.MAC, null, newIP, Mask, Gateway, false, "admin", "secret").Status);
                var found = Scan();
                Assert.Equal(newIP, found["020000000001"].IP);
                Assert.Equal(IPAddress.Parse("10.77.0.12"), found["020000000002"].IP);

                // On a wrong password Device returns status 2 and keeps its settings; device1.IP
                // is read directly to show the address was not changed.
                Assert.Equal(Status.BAD_PASSWORD, protocol.SetIPNew(device1.MAC, null, IPAddress.Parse("10.77.0.60"),
                    Mask, Gateway, false, "admin", "wrong").Status);
                Assert.Equal(newIP, device1.IP);
            }
        }

        [Fact]
        public void SetIPNew_UnknownMac_GivesNoResponse()
        {
            using (NewDevice(1, "One", "secret"))
            {
                // No device has MAC ...09, so every device drops the request, and the test expects
                // NO_RESPONSE and its debug message.
                Assert.Equal(Status.NO_RESPONSE, protocol.SetIPNew(PhysicalAddress.Parse("02-00-00-00-00-09"), null,
                    IPAddress.Parse("10.77.0.50"), Mask, Gateway, false, "admin", "secret").Status);
                Assert.Contains("No response received!", messages);
            }
        }

        [Fact]
        public void SetIPOld_AfterStopScan_SetsTheAddressWithTheRightPassword()
        {
            using (NewDevice(1, "One", "secret"))
            {
                // Device answers every 49-byte old-form request whatever its MAC, so the test runs
                // this with exactly one device, found by a scan first.
                Assert.Single(Scan());
                IPAddress newIP = IPAddress.Parse("10.77.0.70");
                Assert.Equal(Status.OK, protocol.SetIPOld(null, newIP, Mask, Gateway, false, "admin", "secret").Status);
                Assert.Equal(newIP, Scan()["020000000001"].IP);
                Assert.Equal(Status.BAD_PASSWORD,
                    protocol.SetIPOld(null, IPAddress.Parse("10.77.0.80"), Mask, Gateway, false, "admin", "wrong").Status);
            }
        }
    }
}
