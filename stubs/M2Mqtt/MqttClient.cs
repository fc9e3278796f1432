// Stand-in for the M2Mqtt library (uPLibrary.Networking.M2Mqtt), which no package registry here serves:
// a small MQTT 3.1.1 client over TCP (port 1883) with only the members InternetGatewayFactory and the gateway
// simulator call. QoS 0, 1 and 2 both ways, keep-alive pings; like Publish, Subscribe needs a connected client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgBase
    {
        public const byte QOS_LEVEL_EXACTLY_ONCE = 2;
    }

    /// <summary>
    /// A message published to a topic this client subscribed to
    /// </summary>
    public class MqttMsgPublishEventArgs : EventArgs
    {
        public string Topic { get; private set; }
        public byte[] Message { get; private set; }

        public MqttMsgPublishEventArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }
    }
}

namespace uPLibrary.Networking.M2Mqtt
{
    public delegate void MqttMsgPublishEventHandler(object sender, MqttMsgPublishEventArgs e);

    /// <summary>
    /// An MQTT 3.1.1 client of one broker
    /// </summary>
    public class MqttClient
    {
        private const int Port = 1883;
        private const int KeepAliveSeconds = 30;

        private string host;
        private TcpClient tcp;
        private Stream stream;
        private object writeLocker = new object();
        private ushort packetId;
        private HashSet<ushort> receivedExactlyOnce = new HashSet<ushort>();
        private volatile bool isConnected;

        public event MqttMsgPublishEventHandler MqttMsgPublishReceived;

        public MqttClient(string host)
        {
            this.host = host;
        }

        public bool IsConnected
        {
            get { return isConnected; }
        }

        /// <summary>
        /// Connects with a clean session, so that no subscription of an earlier connection is kept; returns the CONNACK code
        /// </summary>
        public byte Connect(string clientId)
        {
            tcp = new TcpClient(host, Port);
            stream = tcp.GetStream();
            List<byte> body = new List<byte>();
            addString(body, "MQTT");
            body.Add(4);
            body.Add(0x02);
            body.Add(0);
            body.Add(KeepAliveSeconds);
            addString(body, clientId);
            send(0x10, body);

            int type;
            byte[] answer = readPacket(out type);
            if ((type >> 4) != 2 || answer.Length < 2)
            {
                throw new IOException("MQTT broker did not acknowledge the connection.");
            }
            if (answer[1] != 0)
            {
                tcp.Close();
                return answer[1];
            }
            isConnected = true;

            Thread reader = new Thread(readWorker);
            reader.IsBackground = true;
            reader.Start();
            Thread pinger = new Thread(pingWorker);
            pinger.IsBackground = true;
            pinger.Start();
            return 0;
        }

        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            if (!isConnected)
            {
                throw new IOException("MQTT client is not connected.");
            }
            ushort id = nextPacketId();
            List<byte> body = new List<byte>() { (byte)(id >> 8), (byte)id };
            for (int i = 0; i < topics.Length; i++)
            {
                addString(body, topics[i]);
                body.Add(qosLevels[i]);
            }
            send(0x82, body);
            return id;
        }

        /// <summary>
        /// Unlike M2Mqtt, which keeps QoS 1 and 2 messages in flight and resends them until
        /// acknowledged or out of retries, this stub writes the packet once. An incoming PUBACK or
        /// PUBCOMP is read and dropped, and the stub has no MqttMsgPublished event.
        /// </summary>
        public ushort Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            if (!isConnected)
            {
                throw new IOException("MQTT client is not connected.");
            }
            List<byte> body = new List<byte>();
            addString(body, topic);
            ushort id = 0;
            if (qosLevel > 0)
            {
                id = nextPacketId();
                body.Add((byte)(id >> 8));
                body.Add((byte)id);
            }
            body.AddRange(message);
            send((byte)(0x30 | (qosLevel << 1) | (retain ? 1 : 0)), body);
            return id;
        }

        private ushort nextPacketId()
        {
            lock (writeLocker)
            {
                packetId = (ushort)(packetId == ushort.MaxValue ? 1 : packetId + 1);
                return packetId;
            }
        }

        private void readWorker()
        {
            try
            {
                while (isConnected)
                {
                    int type;
                    byte[] body = readPacket(out type);
                    switch (type >> 4)
                    {
                        case 3:
                            received(type, body);
                            break;
                        case 5:
                            send(0x62, new List<byte>() { body[0], body[1] });
                            break;
                        case 6:
                            lock (receivedExactlyOnce)
                            {
                                receivedExactlyOnce.Remove((ushort)((body[0] << 8) | body[1]));
                            }
                            send(0x70, new List<byte>() { body[0], body[1] });
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
            close();
        }

        /// <summary>
        /// A PUBLISH from the broker: acknowledged as its QoS asks, and handed on once
        /// </summary>
        private void received(int type, byte[] body)
        {
            int qos = (type >> 1) & 3;
            int topicLength = (body[0] << 8) | body[1];
            string topic = Encoding.UTF8.GetString(body, 2, topicLength);
            int offset = 2 + topicLength;
            bool isNew = true;
            if (qos > 0)
            {
                ushort id = (ushort)((body[offset] << 8) | body[offset + 1]);
                offset += 2;
                if (qos == 1)
                {
                    send(0x40, new List<byte>() { (byte)(id >> 8), (byte)id });
                }
                else
                {
                    lock (receivedExactlyOnce)
                    {
                        isNew = receivedExactlyOnce.Add(id);
                    }
                    send(0x50, new List<byte>() { (byte)(id >> 8), (byte)id });
                }
            }
            byte[] message = new byte[body.Length - offset];
            Array.Copy(body, offset, message, 0, message.Length);
            MqttMsgPublishEventHandler handler = MqttMsgPublishReceived;
            if (isNew && handler != null)
            {
                handler(this, new MqttMsgPublishEventArgs(topic, message));
            }
        }

        private void pingWorker()
        {
            while (isConnected)
            {
                // PINGREQ goes out every 15 seconds whatever other traffic there is, and PINGRESP
                // falls through the reader's switch unchecked. A silent broker is noticed only
                // when a read or write fails, whereas M2Mqtt waits for the ping answer and closes
                // the connection when none comes.
                Thread.Sleep(KeepAliveSeconds * 1000 / 2);
                try
                {
                    send(0xC0, new List<byte>());
                }
                catch (Exception)
                {
                    close();
                }
            }
        }

        private void close()
        {
            // Only the flag is cleared. M2Mqtt would also raise its ConnectionClosed event, which
            // this stub does not have.
            isConnected = false;
            try
            {
                tcp.Close();
            }
            catch (Exception)
            {
            }
        }

        private static void addString(List<byte> body, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            body.Add((byte)(bytes.Length >> 8));
            body.Add((byte)bytes.Length);
            body.AddRange(bytes);
        }

        private void send(byte header, List<byte> body)
        {
            List<byte> packet = new List<byte>() { header };
            int length = body.Count;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                packet.Add(length > 0 ? (byte)(digit | 0x80) : digit);
            }
            while (length > 0);
            packet.AddRange(body);
            lock (writeLocker)
            {
                stream.Write(packet.ToArray(), 0, packet.Count);
                stream.Flush();
            }
        }

        private byte[] readPacket(out int type)
        {
            type = readByte();
            int length = 0;
            int multiplier = 1;
            int digit;
            do
            {
                digit = readByte();
                length += (digit & 0x7F) * multiplier;
                multiplier *= 128;
            }
            while ((digit & 0x80) != 0);
            byte[] body = new byte[length];
            int read = 0;
            while (read < length)
            {
                int n = stream.Read(body, read, length - read);
                if (n <= 0)
                {
                    throw new IOException("MQTT connection closed.");
                }
                read += n;
            }
            return body;
        }

        private int readByte()
        {
            int b = stream.ReadByte();
            if (b < 0)
            {
                throw new IOException("MQTT connection closed.");
            }
            return b;
        }
    }
}
