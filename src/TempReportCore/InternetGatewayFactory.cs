/*
 * Talks to cloud gateways over MQTT: a background thread keeps one client connected and subscribed
 * to public, ping and private topics, and the client's receive event sorts incoming messages. Ping
 * messages refresh a MAC-keyed gateway table that a second thread prunes every 5 seconds, public
 * messages go straight to the prompt handler, and private replies are parked per topic.
 * SendMessage picks a gateway from that table, publishes the payload with a CRC appended, and
 * polls the parked replies until one arrives, the wait times out, or UsedCanceledNotification sets
 * the cancel flag. The gateway table, reply table and stopwatch are shared across these threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using TempReport.API;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace TempReportCore
{
    class InternetGatewayFactory : GatewayFactory
    {
        private Thread connectionThread;
        private Thread managerThread;
        MqttClient clientSub;

        /// <summary>
        /// Generated once per process and shared by all instances; it serves as the MQTT client id
        /// and as the segment that addresses this client in private topics.
        /// </summary>
        static String CloudClientID = Guid.NewGuid().ToString();

        /// <summary>
        /// Filled in when the client is created; the private subscription and the reply branch in
        /// EventPublished both build on it.
        /// </summary>
        static String PrivateMessageTopic = "";
        /// <summary>
        /// Set by UsedCanceledNotification and cleared at the start of each SendMessage; it ends
        /// the reply wait early.
        /// </summary>
        bool isCancelRequested = false;
        public override
        void UsedCanceledNotification()
        {
            isCancelRequested = true;
        }
        /// <summary>
        /// Times the reply wait in SendMessage; EventPublished restarts it while it runs whenever a
        /// message starting with byte 4 arrives, so such messages extend the 60-second wait.
        /// </summary>
        Stopwatch sw = new Stopwatch();

        /// <summary>
        /// Gateways seen through pings, keyed by the MAC taken from the ping topic; every access
        /// locks this dictionary.
        /// </summary>
        Dictionary<String, GatewayInfo> gateways = new Dictionary<String, GatewayInfo>();

        /// <summary>
        /// Replies keyed by full topic; only the first message per topic is kept until SendMessage
        /// clears or removes it.
        /// </summary>
        Dictionary<String, IncomingMessage> incomingMessages = new Dictionary<String, IncomingMessage>();
        public class GatewayInfo
        {
            public String MacAddress { get; set; }
            /// <summary>
            /// Holds the time carried in the gateway's ping, not the local time of receipt.
            /// </summary>
            public DateTime LastPing { get; set; }
        }
        public class IncomingMessage
        {
            public byte[] Data { get; set; }
            public DateTime Received { get; set; }
        }
        /// <summary>
        /// Both worker threads start here and are background threads, so they run for the object's
        /// lifetime without keeping the process alive.
        /// </summary>
        public InternetGatewayFactory(OnPromtMessageEventHandler promtHandler) : base(promtHandler)
        {
            connectionThread = new Thread(connectionThreadWorker);
            connectionThread.IsBackground = true;
            connectionThread.Start();

            managerThread = new Thread(ManagerWorker);
            managerThread.IsBackground = true;
            managerThread.Start();
        }

        public override
        IEnumerable<RegisteredGatewayInfo> GetInfo()
        {
            // Lists every gateway registered in the database, whether or not it is currently
            // pinging; items are produced lazily as the caller enumerates.
            foreach (TempReport.API.GatewayInfo dbGateway in TempReport.API.PlugIns.Database.getGateways())
            {
                RegisteredGatewayInfo gi = new RegisteredGatewayInfo();
                lock (gateways)
                {
                    if (gateways.ContainsKey(dbGateway.MAC)) { GatewayInfo g = gateways[dbGateway.MAC]; }
                }
                gi.Mac = dbGateway.MAC;
                if (String.IsNullOrEmpty(dbGateway.Name))
                    gi.Name = "(Cloud) " + dbGateway.MAC;
                else
                    gi.Name = "(Cloud) " + dbGateway.Name;
                gi.Factory = this;
                yield return gi;
            }
        }

        private void ManagerWorker()
        {
            while (true)
            {
                lock (gateways)
                {
                    bool isRepeat;
                    do
                    {
                        isRepeat = false;
                        foreach (var item in gateways)
                        {
                            // Entries whose last ping is more than 60 seconds behind the local UTC
                            // clock are dropped.
                            if (DateTime.UtcNow.Subtract(item.Value.LastPing).TotalMilliseconds > 60000)
                            {
                                isRepeat = true;
                                gateways.Remove(item.Key);
                                // Removing an entry invalidates the running enumerator, so the
                                // scan breaks and restarts after each removal until a full pass
                                // removes nothing.
                                break;
                            }
                        }
                    }
                    while (isRepeat);
                }
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Polls every 100 ms: it builds the client once a valid absolute CloudUrl is set, using
        /// only its host, then connects and resubscribes whenever the connection is down. Any
        /// exception waits a second and retries, so the loop never exits.
        /// </summary>
        public void connectionThreadWorker()
        {
            while (true)
            {
                try
                {
                    if (clientSub == null)
                    {
                        Uri uri;
                        if (Settings.CloudUrl != null && Settings.CloudUrl.Length > 0 && Uri.TryCreate(Settings.CloudUrl, UriKind.Absolute, out uri))
                        {
                            String mqUrl = uri.Host;
                            PrivateMessageTopic = "zenlavo_cloud/private/" + CloudClientID;
                            clientSub = new MqttClient(mqUrl);
                            clientSub.MqttMsgPublishReceived += EventPublished;
                        }
                    }
                    else if (!clientSub.IsConnected)
                    {
                        clientSub.Connect(CloudClientID);
                        // Subscribes with exactly-once QoS to every public topic, every ping topic
                        // and the replies addressed to this client.
                        clientSub.Subscribe(new string[] { "zenlavo_cloud/public/+", "zenlavo_cloud/ping/+", PrivateMessageTopic + "/+" },
                                               new byte[] { MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE });
                    }
                    Thread.Sleep(100);
                }
                catch
                {
                    Thread.Sleep(1000);
                }
            }
        }
        private void EventPublished(object sender, MqttMsgPublishEventArgs e)
        {
            // Any failure while handling a message is swallowed so the MQTT receive path keeps
            // running.
            try
            {
                if (e.Topic.StartsWith("zenlavo_cloud/ping/"))
                {
                    // A ping carries an 8-byte count of seconds from the epoch built below, read
                    // in the machine's byte order; other lengths are ignored.
                    if (e.Message.Length == 8)
                    {
                        long time = BitConverter.ToInt64(e.Message, 0);
                        DateTime parsedTime;
                        DateTime epoch = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        parsedTime = epoch.AddSeconds(time);
                        // 19 is the length of the ping prefix, so the rest of the topic is the
                        // gateway MAC.
                        String mac = e.Topic.Substring(19);

                        lock (gateways)
                        {
                            if (gateways.ContainsKey(mac))
                            {
                                gateways[mac].LastPing = parsedTime;
                            }
                            else
                            {
                                GatewayInfo info = new GatewayInfo();
                                info.MacAddress = mac;
                                info.LastPing = parsedTime;
                                gateways.Add(mac, info);
                            }
                        }
                    }
                }
                else if (e.Topic.StartsWith("zenlavo_cloud/public/"))
                {
                    if (promtHandler != null)
                    {
                        if ((e.Message != null && e.Message.Length > 0) && e.Message[0] == 4)
                        {
                            if (sw.IsRunning)
                            {
                                sw.Reset();
                                sw.Start();
                            }
                        }
                        // Public messages are forwarded whole to the prompt handler and are not
                        // stored.
                        promtHandler(new List<byte>(e.Message));
                    }
                }
                else if (e.Topic.StartsWith(PrivateMessageTopic))
                {
                    lock (incomingMessages)
                    {
                        if ((e.Message != null && e.Message.Length > 0) && e.Message[0] == 4)
                        {
                            if (sw.IsRunning)
                            {
                                sw.Reset();
                                sw.Start();
                            }
                        }

                        IncomingMessage msg = new IncomingMessage();
                        msg.Data = e.Message;
                        msg.Received = DateTime.UtcNow;
                        // A second message on the same topic is dropped while the first is still
                        // waiting.
                        if (!incomingMessages.ContainsKey(e.Topic))
                        {
                            incomingMessages.Add(e.Topic, msg);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Requires a connected client; a MAC counts as available while it has an entry in the
        /// gateway table, which the manager thread prunes of entries whose ping is over 60 seconds
        /// old.
        /// </summary>
        public override bool IsAvailable(string mac)
        {
            if (clientSub == null) return false;
            if (!clientSub.IsConnected) return false;

            lock (gateways)
            {
                if (gateways.Count == 0) { return false; }

                GatewayInfo info = null;

                if (gateways.TryGetValue(mac, out info))
                {
                    if (info.LastPing.AddSeconds(60) > DateTime.UtcNow)
                    {
                        return true;
                    }
                }
                if (gateways.ContainsKey(mac))
                {
                    return true;
                }

                return false;
            }
        }
        public override
        List<byte> SendMessage(String mac, List<byte> dataToSend)
        {
            isCancelRequested = false;
            // Scans the table for entries matching the MAC and keeps the one with the latest ping.
            GatewayInfo gateway = null;
            lock (gateways)
            {
                foreach (var item in gateways)
                {
                    if (item.Value.MacAddress.Equals(mac))
                    {
                        if (gateway == null)
                        {
                            gateway = item.Value;
                        }
                        else
                        {
                            if (item.Value.LastPing > gateway.LastPing)
                            {
                                gateway = item.Value;
                            }
                        }
                    }
                }
            }

            if (gateway == null)
            {
                // An unknown gateway is reported as a timeout rather than by returning null.
                throw new TimeoutException("Ethernet gateway not found.");
            }

            // The request topic names the gateway and then this client; the reply comes back on
            // the mirrored topic built below, which the private subscription covers.
            String public_topic = "zenlavo_cloud/private/" + gateway.MacAddress + "/" + CloudClientID;

            // Clearing before publishing discards stale replies, so an old answer is not taken for
            // this request.
            lock (incomingMessages)
            {
                incomingMessages.Clear();
            }

            int dataLength = dataToSend.Count;
            byte[] data = new byte[dataLength + 2];
            dataToSend.CopyTo(data);
            // Appends a CRC-16 with polynomial 0x1021 and start value 0xFFFF, high byte first; an
            // empty payload leaves 0xFFFF and sends just the two bytes FF FF.
            UInt16 crc = 0xFFFF;

            foreach (byte b in dataToSend)
            {
                crc ^= (UInt16)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (UInt16)(((crc & 0x8000) == 0x8000) ? (crc << 1) ^ 0x1021 : crc << 1);
            }
            data[dataLength + 0] = (byte)((crc & 0xFF00) >> 8);
            data[dataLength + 1] = (byte)(crc & 0x00FF);

            clientSub.Publish(public_topic, data, MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);

            String private_topic = "zenlavo_cloud/private/" + CloudClientID + "/" + gateway.MacAddress;
            sw.Reset();
            sw.Start();
            do
            {

                lock (incomingMessages)
                {
                    if (incomingMessages.ContainsKey(private_topic))
                    {
                        // The first byte of the reply is removed before the rest is returned.
                        List<byte> data_out = new List<byte>(incomingMessages[private_topic].Data);
                        data_out.RemoveAt(0);
                        incomingMessages.Remove(private_topic);
                        return data_out;
                    }
                }
                Thread.Sleep(100);
            } while (sw.ElapsedMilliseconds <= 60000 && !isCancelRequested);
            sw.Stop();
            return null;
        }
    }
}
