// Stand-in for the USB dongle driver (USBGatewayFactory.UsbGatewayFactory, the first dongle generation).
// No USB dongle can be attached to this machine: it lists no gateways and none is ever available.
using System;
using System.Collections.Generic;
using TempReport.API;

namespace USBGatewayFactory
{
    /// <summary>
    /// The USB dongle factory with no dongle attached
    /// </summary>
    public class UsbGatewayFactory : GatewayFactory
    {
        public UsbGatewayFactory(OnPromtMessageEventHandler promtHandler) : base(promtHandler)
        {
        }

        public override IEnumerable<RegisteredGatewayInfo> GetInfo()
        {
            yield break;
        }

        public override bool IsAvailable(string mac)
        {
            return false;
        }

        public override List<byte> SendMessage(string mac, List<byte> dataToSend)
        {
            throw new TimeoutException("USB gateway not found.");
        }

        public override void UsedCanceledNotification()
        {
        }
    }
}
