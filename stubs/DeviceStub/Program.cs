// Starts one stand-in device (see Device.cs) with the settings given on the command line.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace DeviceStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                options[args[i].TrimStart('-')] = args[i + 1];
            try
            {
                Device device = new Device(PhysicalAddress.Parse(options["mac"]), byte.Parse(options["type"]),
                    byte.Parse(options["version"]), IPAddress.Parse(options["ip"]), IPAddress.Parse(options["netmask"]),
                    IPAddress.Parse(options["gateway"]), options["dhcp"] == "1", options["name"], options["bmz"],
                    options["okz"], options["username"], options["password"]);
                device.Changed += Console.WriteLine;
                Console.WriteLine("Device {0} ({1}) listening on UDP port {2}", device.MAC, device.IP, Device.PORT);
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }
            catch (KeyNotFoundException)
            {
                Console.Error.WriteLine("Usage: DeviceStub.exe --mac 02-00-00-00-00-01 --type 1 --version 2 --ip 10.77.0.10 " +
                    "--netmask 255.255.255.0 --gateway 10.77.0.1 --dhcp 0 --name NAME --bmz BMZ --okz OKZ " +
                    "--username USER --password PASSWORD");
                return 2;
            }
        }
    }
}
