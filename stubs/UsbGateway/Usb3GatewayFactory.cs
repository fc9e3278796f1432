// Stand-in for the USB3 dongle driver (USB3GatewayFactory): no USB dongle can be attached to this machine, so
// Usb3GatewayFactory lists no gateways. The frame CRC (CalculateCRC) and the aggregation of the two USB factories
// (UsbAgregatorGatewayFactory) are real.
using System;
using System.Collections.Generic;
using System.Linq;
using TempReport.API;

namespace USB3GatewayFactory
{
    /// <summary>
    /// The USB3 dongle factory with no dongle attached: lists and reaches none, as UsbGatewayFactory
    /// </summary>
    public class Usb3GatewayFactory : USBGatewayFactory.UsbGatewayFactory
    {
        public Usb3GatewayFactory(OnPromtMessageEventHandler promtHandler) : base(promtHandler)
        {
        }

        /// <summary>
        /// CRC-16 of the first length bytes of a frame (start 0xFFFF, polynomial 0x1021)
        /// </summary>
        public static UInt16 CalculateCRC(List<byte> data, int length)
        {
            UInt16 crc = 0xFFFF;
            for (int n = 0; n < length; n++)
            {
                crc ^= (UInt16)(data[n] << 8);
                for (int i = 0; i < 8; i++)
                {
                    crc = (UInt16)(((crc & 0x8000) == 0x8000) ? (crc << 1) ^ 0x1021 : crc << 1);
                }
            }
            return crc;
        }
    }

    /// <summary>
    /// Joins the two USB factories: lists the gateways of both and sends to the one that has the gateway
    /// </summary>
    public class UsbAgregatorGatewayFactory : GatewayFactory
    {
        private GatewayFactory[] factories;

        public UsbAgregatorGatewayFactory(OnPromtMessageEventHandler promtHandler, USBGatewayFactory.UsbGatewayFactory usbFactory, Usb3GatewayFactory usb3Factory) : base(promtHandler)
        {
            factories = new GatewayFactory[] { usbFactory, usb3Factory };
        }

        public override IEnumerable<RegisteredGatewayInfo> GetInfo()
        {
            return factories.SelectMany(f => f.GetInfo());
        }

        public override bool IsAvailable(string mac)
        {
            return factories.Any(f => f.IsAvailable(mac));
        }

        public override List<byte> SendMessage(string mac, List<byte> dataToSend)
        {
            foreach (GatewayFactory factory in factories)
            {
                if (factory.IsAvailable(mac))
                {
                    return factory.SendMessage(mac, dataToSend);
                }
            }
            throw new TimeoutException("USB gateway not found.");
        }

        public override void UsedCanceledNotification()
        {
            foreach (GatewayFactory factory in factories)
            {
                factory.UsedCanceledNotification();
            }
        }
    }
}
