using System.Collections.Generic;

namespace TempReport.API
{
    /// <summary>
    /// A gateway the user has registered: its MAC, its name and, for a static-IP LAN gateway, its address
    /// </summary>
    public class GatewayInfo
    {
        public string IPAddress { get; set; }
        public string MAC { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Receives an unsolicited (promt) message from a gateway: [type, serial (3 bytes), ...]
    /// </summary>
    public delegate void OnPromtMessageEventHandler(List<byte> message);

    /// <summary>
    /// A registered gateway as one factory reaches it
    /// </summary>
    public class RegisteredGatewayInfo
    {
        public bool IsStaticIP { get; set; }
        public string Mac { get; set; }
        public string Name { get; set; }
        public GatewayFactory Factory { get; set; }
    }

    /// <summary>
    /// One way to reach gateways (USB, LAN, cloud): lists them, tells which are available and carries messages to them
    /// </summary>
    public abstract class GatewayFactory
    {
        protected OnPromtMessageEventHandler promtHandler;

        public GatewayFactory(OnPromtMessageEventHandler promtHandler)
        {
            this.promtHandler = promtHandler;
        }

        /// <summary>
        /// The registered gateways this factory can reach
        /// </summary>
        public abstract IEnumerable<RegisteredGatewayInfo> GetInfo();

        /// <summary>
        /// True when the gateway with this MAC answers now
        /// </summary>
        public abstract bool IsAvailable(string mac);

        /// <summary>
        /// Sends [nonce, request] to the gateway and returns its answer without the nonce, or null
        /// </summary>
        public abstract List<byte> SendMessage(string mac, List<byte> dataToSend);

        /// <summary>
        /// The user canceled the request in progress
        /// </summary>
        public abstract void UsedCanceledNotification();
    }
}
