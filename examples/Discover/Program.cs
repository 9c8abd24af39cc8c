/*
 * Scans the local networks for three seconds and prints each device once, keyed by its MAC. If
 * exactly six arguments are given, it then sends a new-form set-IP request to that MAC with DHCP
 * off and prints the returned status. The scan is always stopped before any set-IP request is
 * sent.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace PelveNo.Examples
{
    // Lists the devices on the local networks; given MAC NEW_IP NETMASK GATEWAY USERNAME PASSWORD,
    // then sets that device's address (DHCP off).
    public static class Program
    {
        public static void Main(string[] args)
        {
            DiscoveryProtocol protocol = new DiscoveryProtocol();
            HashSet<string> seen = new HashSet<string>();
            protocol.DeviceReceived += d =>
            {
                // The handler locks seen so that concurrent DeviceReceived calls cannot corrupt
                // the set.
                lock (seen)
                {
                    // HashSet.Add returns false for a MAC already present, so a device that
                    // answers again, or on another interface, prints only once.
                    if (seen.Add(d.MAC.ToString()))
                        Console.WriteLine("{0}, IP: {1}, Netmask: {2}, Gateway: {3}, DHCP: {4}, found on {5}",
                            d, d.IP, d.Netmask, d.Gateway, d.DHCP, d.LocalIP);
                }
            };
            protocol.StartScan();
            Thread.Sleep(3000);
            protocol.StopScan();

            // With any other argument count the program only lists; a bad MAC or address in the
            // arguments makes Parse throw, and nothing catches it.
            if (args.Length == 6)
            {
                var response = protocol.SetIPNew(PhysicalAddress.Parse(args[0]), null, IPAddress.Parse(args[1]),
                    IPAddress.Parse(args[2]), IPAddress.Parse(args[3]), false, args[4], args[5]);
                Console.WriteLine("SetIPNew: {0}", response.Status);
            }
        }
    }
}
