// Stand-in for a network device: the real devices are not here. It holds one device's settings,
// listens on UDP port 33000 on all addresses and answers the discovery protocol: discovery by
// broadcast, set-IP (old form, and new form by MAC) unicast, taking the new settings when the
// username and the password's MD5 match its own. Several can share the port (SO_REUSEADDR).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DeviceStub
{
    public class Device : IDisposable
    {
        public const int PORT = 33000;

        private readonly byte[] aFixedID = new byte[] { 0x3C, 0x13, 0xB3 };
        private readonly Socket socket;
        private readonly Thread tListening;
        private volatile bool bRunning = true;

        public Device(PhysicalAddress mac, byte type, byte version, IPAddress ip, IPAddress netmask,
            IPAddress gateway, bool dhcp, string name, string bmz, string okz, string username, string password)
        {
            MAC = mac;
            Type = type;
            Version = version;
            IP = ip;
            Netmask = netmask;
            Gateway = gateway;
            DHCP = dhcp;
            Name = name;
            BMZ = bmz;
            OKZ = okz;
            Username = username;
            Password = password;

            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.EnableBroadcast = true;
            socket.ReceiveTimeout = 200;
            socket.Bind(new IPEndPoint(IPAddress.Any, PORT));
            tListening = new Thread(Listen) { IsBackground = true };
            tListening.Start();
        }

        public event Action<string> Changed = e => { };

        public PhysicalAddress MAC { get; private set; }
        public byte Type { get; private set; }
        public byte Version { get; private set; }
        public IPAddress IP { get; private set; }
        public IPAddress Netmask { get; private set; }
        public IPAddress Gateway { get; private set; }
        public bool DHCP { get; private set; }
        public string Name { get; private set; }
        public string BMZ { get; private set; }
        public string OKZ { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }

        public void Dispose()
        {
            bRunning = false;
            tListening.Join();
            socket.Dispose();
        }

        private void Listen()
        {
            byte[] buff = new byte[1024];
            while (bRunning)
            {
                try
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int count = socket.ReceiveFrom(buff, ref from);
                    IPEndPoint to = (IPEndPoint)from;
                    byte[] answer = Answer(buff.Take(count).ToArray(), ref to);
                    if (answer != null)
                        socket.SendTo(answer, to);
                }
                catch (SocketException) { } // Receive timeout: look at bRunning again
            }
        }

        // Returns the answer to a request, or null when there is none; sets where it goes.
        private byte[] Answer(byte[] request, ref IPEndPoint to)
        {
            if (request.Length < 4 || !request.Take(3).SequenceEqual(aFixedID))
                return null;

            List<byte> answer = new List<byte>(request.Take(4));
            if (request[3] == 0x01 && request.Length == 4)
            {
                // Discover: a device in another subnet can only answer by broadcast.
                to = new IPEndPoint(IPAddress.Broadcast, to.Port);
                answer.AddRange(MAC.GetAddressBytes());
                answer.Add(Type);
                answer.Add(Version);
                answer.AddRange(IP.GetAddressBytes());
                answer.AddRange(Netmask.GetAddressBytes());
                answer.AddRange(Gateway.GetAddressBytes());
                answer.Add((byte)(DHCP ? 1 : 0));
                foreach (string s in new[] { Name, BMZ, OKZ })
                {
                    byte[] text = Encoding.UTF8.GetBytes(WebUtility.UrlEncode(s));
                    answer.Add((byte)text.Length);
                    answer.AddRange(text);
                }
            }
            else if (request[3] == 0x02 && request.Length == 49)
            {
                answer.Add(SetIP(request, 4));
            }
            else if (request[3] == 0x03 && request.Length == 55 &&
                request.Skip(4).Take(6).SequenceEqual(MAC.GetAddressBytes()))
            {
                answer.AddRange(MAC.GetAddressBytes());
                answer.Add(SetIP(request, 10));
            }
            else
                return null;

            return answer.ToArray();
        }

        // Takes the settings at data[i..] (IP, netmask, gateway, DHCP, username, MD5 of the password)
        // when the credentials match; returns the status: 0 OK, 2 BAD_PASSWORD.
        private byte SetIP(byte[] data, int i)
        {
            byte[] user = Encoding.UTF8.GetBytes(Username.PadRight(16, '\0')).Take(16).ToArray();
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Password));
            if (!data.Skip(i + 13).Take(16).SequenceEqual(user) || !data.Skip(i + 29).Take(16).SequenceEqual(hash))
                return 2;

            IP = new IPAddress(data.Skip(i).Take(4).ToArray());
            Netmask = new IPAddress(data.Skip(i + 4).Take(4).ToArray());
            Gateway = new IPAddress(data.Skip(i + 8).Take(4).ToArray());
            DHCP = data[i + 12] != 0;
            Changed(string.Format("{0} now has IP {1}, netmask {2}, gateway {3}, DHCP {4}", MAC, IP, Netmask, Gateway, DHCP));
            return 0;
        }
    }
}
