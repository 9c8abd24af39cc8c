/*
 * Finds devices on the local IPv4 networks by UDP broadcast and changes their IP settings.
 * StartScan starts a background thread. On each round, that thread goes through every non-loopback
 * IPv4 address on every interface that is not down, broadcasts a discover request to port 33000
 * from a socket bound to that address, and listens for 400 ms. Each reply that parses is raised
 * through DeviceReceived. Every datagram, sent or received, starts with a three-byte identifier
 * and a command byte; ParseResponse or ReceiveResponse checks these before the payload is decoded.
 * The shared bRunning flag lets StopScan end the thread, and StopScan must only follow StartScan.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Threading;

namespace PelveNo
{
    public class DiscoveryProtocol
    {
        /// <summary>
        /// Command byte that follows the identifier. ParseResponse expects replies to carry the
        /// same value as the request. SetIPNew sends 0x03, which has no member here, so its reply
        /// is matched by ReceiveResponse instead.
        /// </summary>
        private enum Command
        {
            DISCOVER = 1,
            SET_IP = 2,
        }

        /// <summary>
        /// The payload after the identifier and command byte has 21 fixed bytes: 6 MAC, 1 type, 1
        /// version, 4 IP, 4 netmask, 4 gateway, 1 DHCP flag. Three length-prefixed strings follow.
        /// </summary>
        public class ResponseDiscovery
        {
            /// <summary>
            /// Consumes the payload front to back by re-wrapping the sequence with Skip. A payload
            /// that is too short makes First throw, or gives IPAddress fewer than 4 bytes. That
            /// exception reaches ReadFromSocket, which reports it through MessageDebug and keeps
            /// listening.
            /// </summary>
            public ResponseDiscovery(IEnumerable<byte> data)
            {
                MAC = new PhysicalAddress(data.Take(6).ToArray());
                data = data.Skip(6);
                Type = data.First();
                data = data.Skip(1);
                Version = data.First();
                data = data.Skip(1);
                IP = new IPAddress(data.Take(4).ToArray());
                data = data.Skip(4);
                Netmask = new IPAddress(data.Take(4).ToArray());
                data = data.Skip(4);
                Gateway = new IPAddress(data.Take(4).ToArray());
                data = data.Skip(4);
                DHCP = data.First() != 0;
                data = data.Skip(1);
                // The three strings must be read in this order, Name, BMZ, OKZ, because each call
                // advances data past the string it read.
                Name = UriHelper.UriFormDecode(GetStringAndRemoveBytes(ref data));
                BMZ = UriHelper.UriFormDecode(GetStringAndRemoveBytes(ref data));
                OKZ = UriHelper.UriFormDecode(GetStringAndRemoveBytes(ref data));
            }

            public PhysicalAddress MAC { get; private set; }
            public byte Type { get; private set; }
            public byte Version { get; private set; }
            public string Name { get; private set; }
            public string BMZ { get; private set; }
            public string OKZ { get; private set; }
            public IPAddress IP { get; private set; }
            public IPAddress Netmask { get; private set; }
            public IPAddress Gateway { get; private set; }
            public bool DHCP { get; private set; }

            /// <summary>
            /// These three are not sent by the device. ReadFromSocket fills them with the local
            /// address, mask and gateways of the interface the reply arrived on.
            /// </summary>
            public IPAddress LocalIP { get; set; }
            public IPAddress LocalNetmask { get; set; }
            public List<IPAddress> LocalGateways { get; set; }

            public override string ToString()
            {
                return string.Format("{0}, Type: {1}, Version: {2}, Name: {3}", MAC.ToString(), Type, Version, Name);
            }

            /// <summary>
            /// Reads one length byte (0–255), then that many bytes as UTF-8, and advances the
            /// caller's sequence by 1 + len. For example, 03 41 42 43 gives "ABC" and moves data 4
            /// bytes on. If fewer than len bytes remain, Take returns what is left without error.
            /// </summary>
            private string GetStringAndRemoveBytes(ref IEnumerable<byte> data)
            {
                byte len = data.First();
                data = data.Skip(1);
                string s = Encoding.UTF8.GetString(data.Take(len).ToArray());
                data = data.Skip(len);
                return s;
            }
        }

        public class ResponseStatus
        {
            /// <summary>
            /// The negative codes are only set locally, because a status read from a byte is always
            /// 0–255. Device bytes above 2 cast to unnamed enum values.
            /// </summary>
            public enum StatusCodes
            {
                // Unsucessful
                NO_RESPONSE = -2,
                INTERNAL_ERROR = -1,
                // Sucessful
                OK = 0,
                DEVICE_ERROR,
                BAD_PASSWORD,
            }

            /// <summary>
            /// Reads only the first payload byte. An empty payload makes First throw
            /// InvalidOperationException.
            /// </summary>
            public ResponseStatus(IEnumerable<byte> data)
            {
                Status = (StatusCodes)data.First();
            }

            public ResponseStatus(StatusCodes status)
            {
                Status = status;
            }

            public StatusCodes Status { get; private set; }
        }

        /// <summary>
        /// Both events start with an empty handler, so they can be raised without subscribers.
        /// DeviceReceived is raised on the scanning thread.
        /// </summary>
        public event Action<string> MessageDebug = e => { };
        public event Action<ResponseDiscovery> DeviceReceived = e => { };

        /// <summary>
        /// In milliseconds. Used both as the socket ReceiveTimeout and as the length of each
        /// listening window.
        /// </summary>
        private const int TIMEOUT = 400;
        private const int REMOTE_PORT = 33000;

        private Thread tScanning;
        /// <summary>
        /// Written at the start of every request and required at the start of every reply.
        /// </summary>
        private readonly byte[] aFixedID = new byte[] { 0x3C, 0x13, 0xB3 };

        /// <summary>
        /// Checked by the scanning thread before each address and on each pass of the receive loop.
        /// Clearing it ends the scan after at most about one receive timeout.
        /// </summary>
        private bool bRunning = true;
        private PlatformID platform = Environment.OSVersion.Platform;

        public DiscoveryProtocol()
        {
        }

        /// <summary>
        /// A second call while a thread exists throws. StopScan clears tScanning, so a scan can be
        /// started again after stopping. bRunning is set before Start so that a false value left by
        /// StopScan does not end the new thread at once.
        /// </summary>
        public void StartScan()
        {
            if (tScanning != null)
                throw new Exception("Scanning already started!");

            tScanning = new Thread(new ThreadStart(ScanningThread));
            bRunning = true;
            tScanning.Start();

            MessageDebug("Scanning...");
        }

        /// <summary>
        /// Clears the flag, waits up to 5 seconds for the thread, then aborts it. Calling this
        /// without a running scan dereferences a null tScanning.
        /// </summary>
        public void StopScan()
        {
            bRunning = false;
            if (!tScanning.Join(5000))
                tScanning.Abort();
            tScanning = null;
        }

        public void ScanningThread()
        {
            Dictionary<string, Socket> dSendSockets = new Dictionary<string, Socket>();
            Dictionary<string, Socket> dReceiveSockets = new Dictionary<string, Socket>();
            try
            {
                while (bRunning)
                {
                    try
                    {
                        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                        {
                            try
                            {
                                foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
                                {
                                    // Returning here leaves the whole thread; the finally block
                                    // still disposes the sockets.
                                    if (!bRunning)
                                        return;

                                    try
                                    {
                                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork &&
                                            !IPAddress.IsLoopback(ip.Address) &&
                                            networkInterface.OperationalStatus != OperationalStatus.Down)
                                        {   
                                            // Send socket is used for sending and receiving on MS Windows, because it's
                                            // stupid and doesn't respond on the receiving socket.
                                            // Unix platform doesn't receive responses on the sending socket, so
                                            // we also need a dedicated receiving socket bound to the port.
                                            if (!dSendSockets.ContainsKey(networkInterface.Id + ip.Address.ToString()))
                                            {
                                                // Port 0 lets the system choose. The receive socket
                                                // below binds that same port on IPAddress.Any, so it
                                                // gets datagrams sent to the port the request went
                                                // out from.
                                                Socket sendSocket = CreateSocket(ip.Address);
                                                int port = ((IPEndPoint)sendSocket.LocalEndPoint).Port;
                                                dSendSockets.Add(networkInterface.Id + ip.Address.ToString(), sendSocket);
                                                if (platform == PlatformID.Unix || platform == PlatformID.MacOSX)
                                                {
                                                    try
                                                    {
                                                        dReceiveSockets.Add(networkInterface.Id + ip.Address.ToString(), CreateSocket(IPAddress.Any, port));
                                                    }
                                                    catch
                                                    {
                                                        // Without its receive socket, create both again next time.
                                                        dSendSockets.Remove(networkInterface.Id + ip.Address.ToString());
                                                        sendSocket.Dispose();
                                                        throw;
                                                    }
                                                }
                                            }

                                            // On Unix and macOS, the send socket broadcasts while
                                            // the separate receive socket is read. Elsewhere, one
                                            // socket does both.
                                            if (platform == PlatformID.Unix || platform == PlatformID.MacOSX)
                                            {
                                                Socket sendSocket = dSendSockets[networkInterface.Id + ip.Address.ToString()];
                                                Socket receiveSocket = dReceiveSockets[networkInterface.Id + ip.Address.ToString()];
                                                Scan(sendSocket, receiveSocket, ip.Address, ip.IPv4Mask,
                                                    networkInterface.GetIPProperties().GatewayAddresses.Select(x => x.Address));
                                            }
                                            else
                                            {
                                                Socket sendSocket = dSendSockets[networkInterface.Id + ip.Address.ToString()];
                                                Scan(sendSocket, sendSocket, ip.Address, ip.IPv4Mask,
                                                    networkInterface.GetIPProperties().GatewayAddresses.Select(x => x.Address));
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        MessageDebug(e.Message);
                    }

                    // Pause between full rounds over all interfaces.
                    Thread.Sleep(100);
                }
            }
            finally
            {
                foreach (Socket sock in dSendSockets.Values)
                {
                    try
                    {
                        sock.Dispose();
                    }
                    catch
                    {
                    }
                }
                foreach (Socket sock in dReceiveSockets.Values)
                {
                    try
                    {
                        sock.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// A UDP IPv4 socket with broadcast allowed. Its 400 ms receive timeout makes ReceiveFrom
        /// throw SocketException when nothing arrives; the read loops catch this and try again.
        /// </summary>
        private Socket CreateSocket(IPAddress localAddress, int port = 0)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
            s.ReceiveTimeout = TIMEOUT;
            s.EnableBroadcast = true;
            s.Bind(new IPEndPoint(localAddress, port));

            return s;
        }

        public static IPAddress GetBroadcastAddress(IPAddress address, IPAddress mask)
        {
            uint ipAddress = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
            uint ipMaskV4 = BitConverter.ToUInt32(mask.GetAddressBytes(), 0);
            uint broadCastIpAddress = ipAddress | ~ipMaskV4;

            return new IPAddress(BitConverter.GetBytes(broadCastIpAddress));
        }

        private void Scan(Socket sendingSocket, Socket receivingSocket, IPAddress localAddress,
            IPAddress localIPv4Mask, IEnumerable<IPAddress> localGateways)
        {
            byte[] aRequest = aFixedID.Concat(new byte[] { (byte)Command.DISCOVER }).ToArray();
            sendingSocket.SendTo(aRequest, new IPEndPoint(IPAddress.Broadcast, REMOTE_PORT));
            
            // We need to keep receiving until timeout to get all responses.
            ReadFromSocket(receivingSocket, localAddress, localIPv4Mask, localGateways);
        }

        /// <summary>
        /// Runs for TIMEOUT ms from start. Each ReadResponse can block a further 400 ms, so a
        /// receive started near the end can stretch the window to about 800 ms. Timeouts are
        /// ignored; parse errors are reported.
        /// </summary>
        private void ReadFromSocket(Socket receivingSocket, IPAddress localAddress, IPAddress localIPv4Mask, IEnumerable<IPAddress> localGateways)
        {
            DateTime start = DateTime.Now;
            while (bRunning && DateTime.Now - start < TimeSpan.FromMilliseconds(TIMEOUT))
            {
                try
                {
                    var response = ReadResponse(receivingSocket);
                    if (response is ResponseDiscovery)
                    {
                        var r = (ResponseDiscovery)response;
                        r.LocalIP = localAddress;
                        r.LocalNetmask = localIPv4Mask;
                        // ToList takes a snapshot of the lazy gateway query, so each device gets
                        // its own list.
                        r.LocalGateways = localGateways.ToList();

                        DeviceReceived(r);
                    }
                    else if (response != null)
                    {
                        MessageDebug("Warning: Expected ResponseDiscovery, received " + response.GetType().ToString());
                    }
                }
                catch (SocketException) { }
                catch (Exception e)
                {
                    MessageDebug(e.Message);
                }
            }
        }

        /// <summary>
        /// The request is identifier, command, 6-byte MAC, then the payload. Addresses are tried in
        /// turn, each with a new socket. The first one that gets a matching reply returns its
        /// payload. An address with no matching reply within 400 ms is skipped silently. If every
        /// address fails, this throws.
        /// </summary>
        private IEnumerable<byte> SendCommand(byte command, PhysicalAddress mac, byte[] data)
        {
            var request = aFixedID
                .Concat(new byte[] { command })
                .Concat(mac.GetAddressBytes())
                .Concat(data).ToArray();
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        try
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork &&
                            !IPAddress.IsLoopback(ip.Address) &&
                            networkInterface.OperationalStatus != OperationalStatus.Down)
                            {
                                using (Socket s = CreateSocket(ip.Address))
                                {
                                    s.SendTo(request, new IPEndPoint(IPAddress.Broadcast, REMOTE_PORT));
                                    return ReceiveResponse(s, command, mac);
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                }
                catch { }
            }
            throw new Exception("No response received!");
        }

        /// <summary>
        /// A reply must echo the identifier, command and MAC. For a 6-byte MAC the prefix is 10
        /// bytes, so an 11-byte reply yields a 1-byte payload. Datagrams with another prefix are
        /// reported and skipped until the 400 ms window ends.
        /// </summary>
        private IEnumerable<byte> ReceiveResponse(Socket sock, byte command, PhysicalAddress deviceMAC)
        {
            var expectedResponse = aFixedID
                .Concat(new byte[] { command })
                .Concat(deviceMAC.GetAddressBytes());
            DateTime start = DateTime.Now;
            while (DateTime.Now - start < TimeSpan.FromMilliseconds(TIMEOUT))
            {
                try
                {
                    byte[] buff = new byte[1024];
                    EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                    int count = sock.ReceiveFrom(buff, ref ep);

                    if (count > 0)
                    {
                        var data = buff.Take(count);
                        if (data.Take(expectedResponse.Count()).SequenceEqual(expectedResponse))
                        {
                            return data.Skip(expectedResponse.Count());
                        }
                        else
                        {
                            MessageDebug("Warning: Received response that doesn't belong to request!");
                        }
                    }
                }
                catch (SocketException) { } // Expected until we get a response, in case received data.Count is 0
                catch (Exception e) { throw e; }
            }

            throw new Exception("No response received on this interface.");
        }

        /// <summary>
        /// The first payload byte of the reply becomes the status. Any failure is logged and turned
        /// into NO_RESPONSE: no reply on any interface, or an empty payload that makes the
        /// ResponseStatus constructor throw.
        /// </summary>
        public ResponseStatus SetIPNew(PhysicalAddress deviceMAC, IPAddress ipDestination, IPAddress newIP,
            IPAddress newNetmask, IPAddress newGateway, bool bDHCP, string username, string password)
        {
            try
            {
                return new ResponseStatus(SendCommand(0x03, deviceMAC,
                    GetRequestSetIPWithoutHeader(newIP, newNetmask, newGateway, bDHCP, username, password)));
            }
            catch (Exception e)
            {
                MessageDebug(e.Message);
                return new ResponseStatus(ResponseStatus.StatusCodes.NO_RESPONSE);
            }
        }

        /// <summary>
        /// The request carries no MAC. On each usable address, it reads parsed replies for up to 2
        /// seconds and returns the first ResponseStatus. Timeouts, other replies and parse errors
        /// are swallowed. The next address is then tried, and NO_RESPONSE is returned if none
        /// answers.
        /// </summary>
        public ResponseStatus SetIPOld(IPAddress ipDestination, IPAddress newIP,
            IPAddress newNetmask, IPAddress newGateway, bool bDHCP, string username, string password)
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        try
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork &&
                            !IPAddress.IsLoopback(ip.Address) &&
                            networkInterface.OperationalStatus != OperationalStatus.Down)
                            {
                                using (Socket s = CreateSocket(ip.Address))
                                {
                                    s.SendTo(GetRequestSetIPOld(newIP, newNetmask, newGateway, bDHCP, username, password),
                                        new IPEndPoint(IPAddress.Broadcast, REMOTE_PORT));
                                    DateTime start = DateTime.Now;
                                    while (DateTime.Now - start < TimeSpan.FromMilliseconds(2000))
                                    {
                                        try
                                        {
                                            var response = ReadResponse(s);
                                            if (response is ResponseStatus)
                                            {
                                                return (ResponseStatus)response;
                                            }
                                            else if (response != null)
                                            {
                                                throw new Exception("Warning: Expected ResponseStatus, received " +
                                                    response.GetType().ToString());
                                            }
                                            else
                                                throw new Exception("Null response received!");
                                        }
                                        catch (Exception) { }
                                    }
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            }
            return new ResponseStatus(ResponseStatus.StatusCodes.NO_RESPONSE);
        }

        /// <summary>
        /// One ReceiveFrom into a 1024-byte buffer, and the sender is ignored. A timeout
        /// SocketException propagates to the caller; a zero-length datagram throws instead of
        /// returning null.
        /// </summary>
        private object ReadResponse(Socket sock)
        {
            byte[] buff = new byte[1024];
            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
            int count = sock.ReceiveFrom(buff, ref ep);

            if (count > 0)
            {
                return ParseResponse(buff.Take(count));
            }
            else
                throw new Exception("Empty response received!");
        }

        /// <summary>
        /// Every datagram is logged as dash-separated hex pairs before it is checked. A datagram
        /// shorter than the identifier fails the prefix check. One that holds only the identifier
        /// makes First throw.
        /// </summary>
        private object ParseResponse(IEnumerable<byte> data)
        {
            MessageDebug(BitConverter.ToString(data.ToArray()));

            // Check for valid identifier
            if (!data.Take(aFixedID.Length).SequenceEqual(aFixedID))
                throw new Exception("Invalid message identifier!");

            data = data.Skip(aFixedID.Length);

            // Check command code
            if (data.First() == (byte)Command.DISCOVER)
            {
                return new ResponseDiscovery(data.Skip(1));
            }
            else if (data.First() == (byte)Command.SET_IP)
            {
                return new ResponseStatus(data.Skip(1));
            }
            else
                throw new Exception("Invalid response command code!");
        }

        /// <summary>
        /// Layout: identifier, SET_IP, IP, netmask, gateway, DHCP byte, 16-byte username, 16-byte
        /// MD5 of the UTF-8 password. With IPv4 addresses this is 4+1+12+1+16+16 = 50 bytes.
        /// </summary>
        private byte[] GetRequestSetIPOld(IPAddress newIP, IPAddress newNetmask, IPAddress newGateway,
            bool bDHCP, string username, string password)
        {
            List<byte> reqBytes = new List<byte>();
            reqBytes.AddRange(aFixedID);
            reqBytes.Add((byte)Command.SET_IP);
            reqBytes.AddRange(newIP.GetAddressBytes());
            reqBytes.AddRange(newNetmask.GetAddressBytes());
            reqBytes.AddRange(newGateway.GetAddressBytes());
            reqBytes.Add((byte)(bDHCP ? 1 : 0));
            reqBytes.AddRange(StringToBytes(username, 16));
            reqBytes.AddRange(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(password)));

            return reqBytes.ToArray();
        }

        /// <summary>
        /// The same fields without the identifier and command byte: 45 bytes for IPv4. SendCommand
        /// adds the identifier, the command and the 6-byte MAC, for 55 bytes in all.
        /// </summary>
        private byte[] GetRequestSetIPWithoutHeader(IPAddress newIP, IPAddress newNetmask, IPAddress newGateway,
            bool bDHCP, string username, string password)
        {
            List<byte> reqBytes = new List<byte>();
            reqBytes.AddRange(newIP.GetAddressBytes());
            reqBytes.AddRange(newNetmask.GetAddressBytes());
            reqBytes.AddRange(newGateway.GetAddressBytes());
            reqBytes.Add((byte)(bDHCP ? 1 : 0));
            reqBytes.AddRange(StringToBytes(username, 16));
            reqBytes.AddRange(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(password)));

            return reqBytes.ToArray();
        }

        /// <summary>
        /// Pads with NUL characters to fixedLength, encodes as UTF-8, then keeps the first
        /// fixedLength bytes. For example, "admin" becomes 5 bytes plus 11 zero bytes. Longer or
        /// multi-byte text is cut at byte 16, which can split a character.
        /// </summary>
        private byte[] StringToBytes(string s, int fixedLength)
        {
            s = s.PadRight(fixedLength, '\0');

            return Encoding.UTF8.GetBytes(s).Take(fixedLength).ToArray();
        }
    }
}
