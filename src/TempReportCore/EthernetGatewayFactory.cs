/*
 * Finds gateways on the LAN and exchanges framed request/response messages with them. A UDP
 * listener on PingPort records each gateway's MAC, sender address and last ping time in a shared
 * two-table holder. A manager thread evicts stale ping-learned entries, and GetInfo adds gateways
 * configured in the database with a fixed IP. SendMessage picks the freshest entry for a MAC,
 * connects over TCP to DataPort, sends an escaped frame ending in a CRC, and scans the reply
 * stream for start and end markers until a frame echoing the request's two command bytes arrives.
 * Frames whose second byte is 0x4B, arriving over TCP or on the UDP PromtPort, go to promtHandler,
 * and every access to the holder happens under a lock on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Threading;
using System.Net.Sockets;
using System.Net;

using TempReport.API;
using USBGatewayFactory;
using USB3GatewayFactory;

using System.IO;
using System.Security.AccessControl;
using System.Diagnostics;
using System.Configuration;

namespace TempReportCore
{
    public class EthernetGatewayFactory : GatewayFactory
    {
        /// <summary>
        /// UDP port where gateways broadcast presence pings; Listener binds it.
        /// </summary>
        public const int PingPort   = 16300;
        /// <summary>
        /// UDP port where unsolicited prompt datagrams arrive; PromtListenerWorker binds it.
        /// </summary>
        public const int PromtPort  = 17300;
        /// <summary>
        /// TCP port SendMessage connects to for each request/response exchange.
        /// </summary>
        public const int DataPort   = 17301;

        /// <summary>
        /// Set by UsedCanceledNotification and cleared at the start of each SendMessage. The
        /// receive loop checks it only after a Receive call returns, so a cancel takes effect once
        /// data arrives or the 10-second receive timeout fires.
        /// </summary>
        private bool isCancelRequested;
        private Thread listenerThread;
        private Thread managerThread;
        private Thread promtListenerThread;

        public override void UsedCanceledNotification()
        {
            isCancelRequested = true;
        }

        /// <summary>
        /// One gateway's MAC as twelve uppercase hex digits, its last known address and the time
        /// its presence was last confirmed.
        /// </summary>
        public class GatewayInfo
        {
            public string MacAddress { get; set; }
            public IPAddress IPAddress { get; set; }
            public DateTime LastPing { get; set; }
        }

        /// <summary>
        /// Two tables share one key space. One holds gateways learned from pings, which can be
        /// removed; the other holds gateways with a fixed IP from the database, which cannot.
        /// Reading a static entry stamps its LastPing with the current time, so static gateways
        /// never expire. The holder does no locking of its own.
        /// </summary>
        private class VirtualGatewayHolder
        {
            /// <summary>
            /// Filled by Listener from UDP pings. Add throws on a duplicate key, so Listener checks
            /// ContainsKey first.
            /// </summary>
            private Dictionary<string, GatewayInfo> gateways = new Dictionary<string, GatewayInfo>();

            /// <summary>
            /// Filled by GetInfo. AddStatic overwrites any entry with the same key, and Remove
            /// never touches this table.
            /// </summary>
            private Dictionary<string, GatewayInfo> staticGateways = new Dictionary<string, GatewayInfo>();

            public VirtualGatewayHolder()
            {
            }

            public bool ContainsKey(string key)
            {
                return staticGateways.ContainsKey(key) || gateways.ContainsKey(key);
            }

            /// <summary>
            /// A MAC present in both tables counts twice.
            /// </summary>
            public int Count
            {
                get { return gateways.Count + staticGateways.Count; }
            }

            public void Add(string key, GatewayInfo value)
            {
                gateways.Add(key, value);
            }

            public void AddStatic(string key, GatewayInfo value)
            {
                staticGateways[key] = value;
            }

            /// <summary>
            /// Returns false for static keys, which therefore stay registered.
            /// </summary>
            public bool Remove(string key)
            {
                return gateways.Remove(key);
            }

            /// <summary>
            /// A dynamic entry wins over a static one with the same key. A static hit gets LastPing
            /// set to now, so IsAvailable and SendMessage always see static gateways as freshly
            /// pinged.
            /// </summary>
            public bool TryGetValue(string key, out GatewayInfo value)
            {
                if (gateways.TryGetValue(key, out value))
                {
                    return true;
                }
                else
                {
                    if (staticGateways.TryGetValue(key, out value))
                    {
                        value.LastPing = DateTime.Now;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            /// <summary>
            /// Goes through TryGetValue, so reading a static entry also refreshes its LastPing. A
            /// missing key throws a plain Exception, not KeyNotFoundException.
            /// </summary>
            public GatewayInfo this[string key] {
                get
                {
                    GatewayInfo value;
                    if (TryGetValue(key, out value))
                    {
                        return value;
                    }
                    else
                    {
                        throw new Exception("Item not found");
                    }
                }
                
            }

            /// <summary>
            /// Lazily yields static entries first, stamping each with the current time, then
            /// dynamic ones. It walks the live dictionaries, so callers must hold the lock and must
            /// stop iterating after any change to the holder.
            /// </summary>
            public IEnumerable<KeyValuePair<string,GatewayInfo>> Values
            {
                get
                {
                    foreach (KeyValuePair<string, GatewayInfo> item in staticGateways)
                    {
                        item.Value.LastPing = DateTime.Now;
                        yield return item;
                    }
                    foreach (KeyValuePair<string, GatewayInfo> item in gateways)
                    {
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// Shared by the constructor's three threads and by callers of the public methods; every
        /// use below is wrapped in lock on this instance.
        /// </summary>
        VirtualGatewayHolder gateways = new VirtualGatewayHolder();
        /// <summary>
        /// Starts the three workers at once. They loop forever as background threads, so they do
        /// not keep the process alive.
        /// </summary>
        public EthernetGatewayFactory(OnPromtMessageEventHandler promtHandler) : base(promtHandler)
        {
            listenerThread = new Thread(Listener);
            listenerThread.IsBackground = true;
            listenerThread.Start();

            managerThread = new Thread(ManagerWorker);
            managerThread.IsBackground = true;
            managerThread.Start();

            promtListenerThread = new Thread(PromtListenerWorker);
            promtListenerThread.IsBackground = true;
            promtListenerThread.Start();
        }

        /// <summary>
        /// Retrieves the information of all registered gateways.
        /// </summary>
        /// <returns>A list of information of all registered gateways.</returns>
        public override IEnumerable<RegisteredGatewayInfo> GetInfo()
        {
            // Lazily enumerated: static gateways enter the holder only as the caller walks this
            // sequence. They are re-registered, with the database IP and a fresh LastPing, on
            // every enumeration. IPAddress.Parse throws on a malformed address, which ends the
            // enumeration.
            foreach (TempReport.API.GatewayInfo item in TempReport.API.PlugIns.Database.getGateways())
            {
                RegisteredGatewayInfo gw = new RegisteredGatewayInfo();
                if (string.IsNullOrEmpty(item.IPAddress) == false)
                {
                    gw.IsStaticIP = true;
                    lock (gateways)
                    {
                        gateways.AddStatic(item.MAC, new GatewayInfo() { MacAddress = item.MAC, IPAddress = IPAddress.Parse(item.IPAddress), LastPing = DateTime.Now });
                    }
                }

                gw.Mac = item.MAC;
                if (string.IsNullOrEmpty(item.Name) == true)
                {
                    // Without a stored name the MAC is shown instead, e.g. "(LAN) 001A2B3C4D5E".
                    gw.Name = "(LAN) " + item.MAC;
                }
                else
                {
                    gw.Name = "(LAN) " + item.Name;
                }
                gw.Factory = this;

                yield return gw;
            }
        }

        /// <summary>
        /// Determines whether the gateway with the specified MAC address is available in the factory.
        /// </summary>
        /// <param name="mac">The MAC address of a gateway.</param>
        /// <returns>True if the gateway is available, otherwise False.</returns>
        public override bool IsAvailable(string mac)
        {
            // Available means present in either table and pinged within the last 60 seconds.
            // Static entries always pass, because TryGetValue stamps them with the current time.
            // Dynamic entries are already removed by ManagerWorker after roughly 20 to 25 seconds
            // without a ping.
            lock (gateways)
            {
                if (gateways.Count == 0)
                {
                    return false;
                }

                GatewayInfo tmp = null;
                if (gateways.TryGetValue(mac, out tmp))
                {
                    if (tmp.LastPing.AddSeconds(60) > DateTime.Now)
                    {
                        return true;
                    }                    
                }

                return false;
            }
        }

        /// <summary>
        /// Renders six bytes starting at offset as twelve uppercase hex digits with no separators,
        /// e.g. 00 1A 2B 3C 4D 5E becomes "001A2B3C4D5E". The array must hold at least offset + 6
        /// bytes, or the call throws.
        /// </summary>
        private static string DecodeMac(byte[] data, int offset)
        {
            StringBuilder mac = new StringBuilder();
            mac.AppendFormat("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}",
                data[offset + 0],
                data[offset + 1],
                data[offset + 2],
                data[offset + 3],
                data[offset + 4],
                data[offset + 5]);
            return mac.ToString();
        }

        /// <summary>
        /// Every 5 seconds this removes dynamic entries whose last ping is more than 20 seconds
        /// old. Removing inside a foreach would invalidate the enumerator, so it removes one entry,
        /// breaks out and rescans until a pass finds nothing stale. Static entries never qualify,
        /// because Values stamps them with the current time as it yields them.
        /// </summary>
        private void ManagerWorker()
        {
            while (true)
            {
                lock (gateways)
                {
                    bool deleteAll = false;
                    do
                    {
                        deleteAll = false;
                        foreach (KeyValuePair<string, GatewayInfo> item in gateways.Values)
                        {
                            // only remove DHCP instances
                            if (DateTime.Now.Subtract(item.Value.LastPing).TotalMilliseconds > 20000)
                            {
                                deleteAll = true;
                                gateways.Remove(item.Key);
                                break;
                            }
                        }
                    }
                    while (deleteAll);
                }
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Treats null as empty and pulls at most one element, so even a lazy or long sequence is
        /// barely evaluated.
        /// </summary>
        public static bool IsNullOrEmpty<T>(IEnumerable<T> source)
        {
            if (source != null)
            {
                foreach (T item in source)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Polls the database every 3 seconds, ignoring errors, until at least one gateway is
        /// configured. Only then does it bind PingPort, so pings sent before that point are never
        /// received.
        /// </summary>
        private void Listener()
        {
            while (true)
            {
                try
                {
                    if (IsNullOrEmpty<TempReport.API.GatewayInfo>(TempReport.API.PlugIns.Database.getGateways()) == false)
                    {
                        break;
                    }
                }
                catch
                {
                }
                Thread.Sleep(3000);
            }

            UdpClient client = new UdpClient(PingPort);

            while (true)
            {
                try
                {
                    client.EnableBroadcast = true;
                    // Receive overwrites this endpoint with the sender's address, and that address
                    // becomes the gateway's stored IP.
                    IPEndPoint endpoint = new IPEndPoint(IPAddress.Broadcast, PingPort);

                    byte[] data = client.Receive(ref endpoint);
                    if (data != null)
                    {
                        // Only datagrams that start with these four fixed bytes count as pings;
                        // the MAC follows at offset 4. A matching packet shorter than ten bytes
                        // makes DecodeMac throw, and the catch below absorbs it.
                        if (data.Length >= 4 &&
                            data[0] == 0x55 &&
                            data[1] == 0xC7 &&
                            data[2] == 0xB8 &&
                            data[3] == 0x23)
                        {
                            string mac = DecodeMac(data, 4);

                            lock (gateways)
                            {
                                // A known MAC gets its ping time and address refreshed. For a
                                // static entry this replaces the database IP until GetInfo
                                // registers it again. An unknown MAC becomes a new dynamic entry.
                                if (gateways.ContainsKey(mac))
                                {
                                    gateways[mac].LastPing = DateTime.Now;
                                    gateways[mac].IPAddress = endpoint.Address;
                                }
                                else
                                {
                                    GatewayInfo ginfo = new GatewayInfo();
                                    ginfo.MacAddress = mac;
                                    ginfo.LastPing = DateTime.Now;
                                    ginfo.IPAddress = endpoint.Address;
                                    gateways.Add(mac, ginfo);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Any failure, including socket errors, is swallowed, and the pause stops a
                    // persistent error from spinning the loop at full speed.
                    Thread.Sleep(1000);
                }
            }
        }
        /// <summary>
        /// Each datagram is decoded as a whole, with no CRC check. If it has more than two bytes
        /// and its second byte is 0x4B, the two leading command bytes are removed and the rest goes
        /// to promtHandler on this thread. SendMessage can call the same handler on the caller's
        /// thread, so the handler may run on two threads.
        /// </summary>
        private void PromtListenerWorker()
        {
            UdpClient client = new UdpClient(PromtPort);
            while (true)
            {
                try
                {
                    client.EnableBroadcast = true;
                    IPEndPoint endpoint = new IPEndPoint(IPAddress.Broadcast, PromtPort);

                    byte[] data = client.Receive(ref endpoint);
                    if (data != null)
                    {
                        if (promtHandler != null)
                        {
                            List<byte> currentMessage = DecodeMessage(new List<byte>(data));
                            if (currentMessage != null &&
                                currentMessage.Count > 2 &&
                                currentMessage[1] == 0x4B)
                            {
                                currentMessage.RemoveAt(0);
                                currentMessage.RemoveAt(0);

                                promtHandler(currentMessage);
                            }
                        }
                    }
                }
                catch
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Reverses the escaping done by EncodeMessage. A start marker discards everything decoded
        /// so far, so only bytes after the last one survive. An end marker adds nothing and does
        /// not stop the scan, and any other byte after 0x1B returns null. Example: 1B 02 41 1B 04
        /// 42 1B 03 decodes to 41 1B 42.
        /// </summary>
        private static List<byte> DecodeMessage(List<byte> currentMessage)
        {
            List<byte> DLE_Decoded = new List<byte>();

            List<byte>.Enumerator e = currentMessage.GetEnumerator();
            while (e.MoveNext())
            {
                if (e.Current == 0x1B)
                {
                    e.MoveNext();
                    switch (e.Current)
                    {
                        //EOM
                        case 0x03:
                            break;
                        //SOM
                        case 0x02: DLE_Decoded.Clear();
                            break;
                        //ESC + 0x04 = 0x1B
                        case 0x04: DLE_Decoded.Add(0x1B);
                            break;
                        //ESC + 0x05 = 0x1B + 0x1B
                        case 0x05: DLE_Decoded.Add(0x1B); DLE_Decoded.Add(0x1B);
                            break;
                        //ESC + 0x06 = 0x2B
                        case 0x06: DLE_Decoded.Add(0x2B);
                            break;
                        //ESC + 0x07 = 0x2B + 0x2B
                        case 0x07: DLE_Decoded.Add(0x2B); DLE_Decoded.Add(0x2B);
                            break;
                        default:
                            // decoding error
                            return null;
                    }
                }
                else
                {
                    DLE_Decoded.Add(e.Current);
                }
            }

            return DLE_Decoded;
        }
        /// <summary>
        /// Encodes a list of bytes into a byte array in a specific format.
        /// </summary>
        /// <param name="data">The list of bytes to encode.</param>
        /// <returns>A list of bytes that represents the encoded data.</returns>
        public static List<byte> EncodeMessage(List<byte> data)
        {
            // The frame is a start marker, then the escaped payload plus its CRC, then an end
            // marker.
            List<byte> message = new List<byte>();

            message.Add(0x1B);
            message.Add(0x02);

            //CRC16 start value
            ushort crc = 0xFFFF;
            // MSB-first CRC-16 with polynomial 0x1021 and start value 0xFFFF, computed over the
            // unescaped payload. An empty payload leaves it at 0xFFFF, which is appended as FF FF.
            foreach (byte item in data)
            {
                crc ^= (ushort)(item << 8);
                for (int i = 0; i < 8; ++i)
                {
                    crc = ((crc & 0x8000) == 0x8000) ? (ushort)((crc << 1) ^ (0x1021)) : (ushort)(crc << 1);
                }
            }

            // The CRC goes high byte first into the caller's own list, so the list passed in grows
            // by two bytes. The CRC is then escaped together with the payload.
            data.Add((byte)((crc & 0xFF00) >> 8));
            data.Add((byte)(crc & 0xFF));

            // The CRC bytes guarantee the list has at least two elements, so this first MoveNext
            // always lands on one.
            IEnumerator<byte> e = data.GetEnumerator();
            e.MoveNext();
            do
            {
                bool isDone = true;
                bool hasNext;

                // 0x1B and 0x2B are escaped. A pair of equal ones becomes a single code (1B 05 or
                // 1B 07), and a lone one becomes 1B 04 or 1B 06. Spotting a pair means reading one
                // byte ahead; when that byte is not a partner, isDone stays false so the next pass
                // handles it without advancing again. Example: 1B 41 gives 1B 04 41, and 1B 1B 1B
                // gives 1B 05 1B 04.
                switch (e.Current)
                {
                    case 0x1B:
                        hasNext = e.MoveNext();
                        if (hasNext && e.Current == 0x1B)
                        {
                            message.Add(0x1B);
                            message.Add(0x05);
                        }
                        else
                        {
                            message.Add(0x1B);
                            message.Add(0x04);
                            isDone = !hasNext;
                        }
                        break;

                    case 0x2B:
                        hasNext = e.MoveNext();
                        if (hasNext && e.Current == 0x2B)
                        {
                            message.Add(0x1B);
                            message.Add(0x07);
                        }
                        else
                        {
                            message.Add(0x1B);
                            message.Add(0x06);
                            isDone = !hasNext;
                        }
                        break;
                    default:
                        message.Add(e.Current);
                        break;
                }

                if (isDone == true)
                {
                    if (e.MoveNext() == false)
                    {
                        break;
                    }
                }
            }
            while (true);

            // Escaping never leaves a raw 0x1B followed by 0x02 or 0x03 in the body, so both
            // markers are unambiguous; SendMessage's marker detection relies on this.
            message.Add(0x1B);
            message.Add(0x03);

            return message;
        }
        /// <summary>
        /// Sends a message to a gateway represented by the given MAC address.
        /// The method encodes the message, sends it, waits for a response, decodes the response and returns it.
        /// The method also handles the cancellation of the message sending process.
        /// </summary>
        /// <param name="mac">The MAC address of the gateway</param>
        /// <param name="dataToSend">The message to be sent to the gateway</param>
        /// <returns>The response from the gateway</returns>
        /// <exception cref="System.TimeoutException">If the gateway is not found or the gateway is not available</exception>
        
        public override List<byte> SendMessage(string mac, List<byte> dataToSend)
        {
            // Clears any cancel left over from an earlier call.
            isCancelRequested = false;
            GatewayInfo ginfo = null;
            // Picks the most recently pinged entry whose MacAddress equals mac. When a MAC is in
            // both tables, Values has just stamped the static entry with the current time, so it
            // normally wins over the ping-learned one.
            lock (gateways)
            {
                foreach (KeyValuePair<string, GatewayInfo> item in gateways.Values)
                {
                    if (item.Value.MacAddress.Equals(mac))
                    {
                        if (ginfo == null)
                        {
                            ginfo = item.Value;
                        }
                        else
                        {
                            if (item.Value.LastPing > ginfo.LastPing)
                            {
                                ginfo = item.Value;
                            }
                        }
                    }
                }   
            }
            if (ginfo == null)
            {
                throw new TimeoutException("Ethernet gateway not found.");
            }

            Socket sck = new Socket(ginfo.IPAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            
            // The reply must echo these two command bytes. The reads happen outside any try, so a
            // list shorter than two bytes throws ArgumentOutOfRangeException before anything is
            // sent.
            byte cmd1 = dataToSend[0];
            byte cmd2 = dataToSend[1];
            
            // The connect waits at most 4 seconds. The TimeoutException thrown inside is caught by
            // the outer catch, which closes the socket again and throws a fresh TimeoutException,
            // so every connect failure surfaces as that type.
            try
            {
                // Begin to connect with new client
                var result = sck.BeginConnect(ginfo.IPAddress, DataPort, null, null);

                // Log
                TCPLog.Write("----------------------------------------------------------------------------------------------------------------------------------------------------");
                TCPLog.Write("Connecting to " + ginfo.IPAddress.ToString());

                //wait for response
                bool ok = result.AsyncWaitHandle.WaitOne(4000, true);
                if (!ok)
                {
                    try
                    {
                        // abort
                        TCPLog.Write("Connection Failed, closing ...");
                        sck.Close();
                        TCPLog.Write("Closed");
                    }
                    catch
                    {
                    }
                    throw new TimeoutException("Unable to contact the gateway. (TCP connection failed)");
                }
                TCPLog.Write("Connected");
            }
            catch
            {
                sck.Close();
                throw new TimeoutException("Unable to contact the gateway. (TCP connection failed)");
            }
            
            // Each Receive waits at most 10 seconds. A timeout throws, and the receive loop treats
            // that as the end of the exchange.
            try
            {
                // Set Connection Parameters
                sck.ReceiveTimeout = 10000;
                sck.SendTimeout = 6000;

                // Transmit
                dataToSend = EncodeMessage(dataToSend);
                TCPLog.Write("Sending message ... " + dataToSend.Count + " bytes : " + ToHexString(dataToSend.ToArray(), dataToSend.Count));
                sck.Send(dataToSend.ToArray());
                TCPLog.Write("Sent");
            }
            catch (Exception )
            {
                try
                {
                    TCPLog.Write("Sending Failed, closing ...");
                    sck.Close();
                    TCPLog.Write("Closed");
                }
                catch
                {
                }
                throw new TimeoutException("Unable to send message to the gateway.");
            }

            //Receive
            byte[] recv = new byte[1024];
            List<byte> allData = new List<byte>();

            // Holds the last two raw bytes received, e.g. 1B then 03 give 0x1B03. This lets
            // markers be found even when they are split across two Receive chunks.
            int crcWindow = 0;
            // Measures silence. It restarts whenever bytes arrive or a prompt is handled, and the
            // loop gives up after 10 seconds with neither.
            Stopwatch watch = new Stopwatch();
            watch.Start();
            while (true)
            {
                try
                {
                    if (sck.Connected)
                    {
                        // Receive returns 0 once the peer has shut down the connection; the loop
                        // then sleeps 100 ms and tries again.
                        int recived = sck.Receive(recv);
                        if (recived > 0)
                        {
                            TCPLog.Write("Received " + recived + " bytes : " + ToHexString(recv, recived));
                            watch.Reset();
                            watch.Start();
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                        // Each raw byte is buffered before the marker test, so allData already
                        // ends with 1B 03 when the end marker is detected.
                        for (int i = 0; i < recived; i++)
                        {
                            crcWindow <<= 8;
                            crcWindow |= recv[i];
                            crcWindow &= 0xffff;

                            allData.Add(recv[i]);

                            if (crcWindow == 0x1B03)
                            {
                                TCPLog.Write("Found EndOfMessage bytes. Decoding ...");
                                // allData runs from the last start marker to this end marker, so
                                // decoding yields the command bytes, the payload and the two CRC
                                // bytes.
                                List<byte> currentMessage = DecodeMessage(allData);

                                if (currentMessage == null)
                                {
                                    TCPLog.Write("Received message is null");
                                    allData.Clear();
                                    // continue moves to the next byte of the current chunk, not to
                                    // a new Receive, so later bytes in the same chunk are still
                                    // scanned.
                                    continue;                                    
                                }

                                if (currentMessage.Count < 2)
                                {
                                    TCPLog.Write("Received message is to small");
                                    allData.Clear();
                                    continue;
                                }

                                int len = currentMessage.Count;
                                // Compares Usb3GatewayFactory.CalculateCRC over all but the last
                                // two bytes with those two bytes read high byte first, the order
                                // EncodeMessage appends them in.
                                UInt16 newCRC = Usb3GatewayFactory.CalculateCRC(currentMessage, len - 2);
                                // check CRC;
                                if (
                                    (UInt16)(0x0000 +
                                    (UInt16)(currentMessage[len - 2] << 8) +
                                    currentMessage[len - 1]) != newCRC)
                                {
                                    TCPLog.Write("Received message have wrong CRC.");
                                    allData.Clear();
                                    continue;
                                }
                                currentMessage.RemoveAt(currentMessage.Count - 1);
                                currentMessage.RemoveAt(currentMessage.Count - 1);

                                // A frame echoing both command bytes ends the exchange. Only the
                                // first byte is removed, so the returned list starts with the
                                // second command byte and then the payload.
                                if (currentMessage[0] == cmd1 &&
                                    currentMessage[1] == cmd2)
                                {
                                    try
                                    {
                                        TCPLog.Write("Received message is requested one. Closing port ...");
                                        sck.Close();
                                        TCPLog.Write("Closed");
                                    }
                                    catch { }
                                    currentMessage.RemoveAt(0);

                                    return currentMessage;
                                }
                                else if (currentMessage[1] == 0x4B)
                                {
                                    // Prompts can arrive interleaved with the reply on this
                                    // connection. Each one goes to the handler without its two
                                    // command bytes and restarts the silence timer while the scan
                                    // continues. Frames that match neither case are ignored.
                                    TCPLog.Write("Received message is PROMT. Processing ...");

                                    if (promtHandler != null)
                                    {
                                        //remove command
                                        currentMessage.RemoveAt(0);
                                        currentMessage.RemoveAt(0);

                                        promtHandler(currentMessage);
                                    }
                                    watch.Reset();
                                    watch.Start();

                                    TCPLog.Write("Promt processed.");
                                }
                            }
                            else if (crcWindow == 0x1B02)
                            {
                                // A start marker drops any partial frame and restarts the buffer
                                // with the marker itself, so DecodeMessage sees 1B 02 at the front
                                // and clears on it.
                                allData.Clear();
                                allData.Add(0x1B);
                                allData.Add(0x02);
                            }
                            // More than 2048 buffered bytes without an end marker drops the
                            // partial frame; the next start marker begins afresh.
                            if (allData.Count > 2048)
                            {
                                allData.Clear();
                            }
                        }
                        // Tested once per Receive call, so this limit only applies between chunks.
                        // A fully silent gateway usually ends the loop through the ReceiveTimeout
                        // exception instead.
                        if (watch.ElapsedMilliseconds > 10000)
                        {
                            break;
                        }

                        if (isCancelRequested)
                        {
                            break;
                        }
                    }
                }
                catch
                {
                    // Any exception, including the receive timeout, ends the exchange with a null
                    // result.
                    break;
                }
            }

            try
            {
                TCPLog.Write("Closing port ...");
                sck.Close();
                TCPLog.Write("Closed");
            }
            catch
            {
            }
            // null means no matching reply arrived, whether through silence, cancellation or a
            // socket error; connect and send failures throw instead.
            return null;
        }

        /// <summary>
        /// Formats only the first length bytes as uppercase hex pairs, e.g. {0x0A, 0xFF} with
        /// length 2 gives "0AFF". length must not exceed the array size.
        /// </summary>
        public static string ToHexString(byte[] array, int length)
        {
            StringBuilder hex = new StringBuilder(length * 2);
            for (int i = 0; i < length; i++)
            {
                hex.AppendFormat("{0:X2}", array[i]);
            }
            return hex.ToString();
        }
        
        public static class TCPLog
        {
            public static void Write(string message)
            {
                try
                {
                    // Logging is on only when the TCPLog app setting names a file. Each call reads
                    // the setting, prefixes a millisecond timestamp, appends one line and swallows
                    // any I/O error, so logging never interrupts a transfer.
                    string path = ConfigurationManager.AppSettings["TCPLog"];
                    if (path == null)
                    {
                        return;
                    }

                    message = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + "  :  " + message + Environment.NewLine;

                    File.AppendAllText(path, message);
                }
                catch
                {
                }
            }
        }    
    }
}
