// Part of the gateway simulator (stand-in for a WEC gateway and its loggers): the cloud side, through an MQTT
// broker, as InternetGatewayFactory reads it.
using System;
using System.Collections.Generic;
using System.Linq;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace GatewaySimulator
{
    public partial class SimulatedGateway
    {
        private MqttClient mqtt;

        /// <summary>
        /// Starts the cloud side: pings on zenlavo_cloud/ping/MAC, requests on zenlavo_cloud/private/MAC/client,
        /// answers on zenlavo_cloud/private/client/MAC, promts on zenlavo_cloud/public/MAC
        /// </summary>
        public void StartCloud(string broker)
        {
            mqtt = new MqttClient(broker);
            mqtt.MqttMsgPublishReceived += RequestPublished;
            mqtt.Connect("simulator-" + Mac);
            mqtt.Subscribe(new string[] { "zenlavo_cloud/private/" + Mac + "/+" }, new byte[] { MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE });
            Run(delegate
            {
                while (!isStopped)
                {
                    mqtt.Publish("zenlavo_cloud/ping/" + Mac, BitConverter.GetBytes((long)SimulatedLogger.Seconds(DateTime.UtcNow)), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
                    System.Threading.Thread.Sleep(2000);
                }
            });
        }

        /// <summary>
        /// A request: [nonce, request, CRC-16]; answered [nonce, command, status, ..., payload]
        /// </summary>
        private void RequestPublished(object sender, MqttMsgPublishEventArgs e)
        {
            List<byte> data = e.Message.ToList();
            if (isStopped || !IsIntact(data))
            {
                return;
            }
            string clientId = e.Topic.Substring(("zenlavo_cloud/private/" + Mac + "/").Length);
            byte[] answer = Handle(data.Skip(1).Take(data.Count - 3).ToArray(), PublishPromt);
            mqtt.Publish("zenlavo_cloud/private/" + clientId + "/" + Mac, new byte[] { data[0] }.Concat(answer).ToArray(), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
        }

        private void PublishPromt(byte[] message)
        {
            if (mqtt != null && mqtt.IsConnected)
            {
                mqtt.Publish("zenlavo_cloud/public/" + Mac, message, MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
            }
        }
    }
}
