/*
 * Builds and sends the 8-byte message that gives a node a new serial: command byte 0x53, group
 * byte, the node's present 3-byte ID, then the new 3-byte serial, all big-endian. Send fills the
 * request, addresses it to tempNodeSerialId and passes it to Gateway.sendMessageToNodeVoid.
 */
using System;
using Serializer;
using static TempReportCore.AccessControl;
using TempReportCore;

namespace Classes
{
    public class SetNodeSerialRequest : SerializedStuct
    {
        /// <summary>
        /// Command (always 0x53)
        /// </summary>
        [SerializedType(Coding.Byte)]
        public byte Command
        {
            get
            {
                return 0x53;
            }
        }

        /// <summary>
        /// Group (always 0x00)
        /// </summary>
        [SerializedType(Coding.Byte)]
        public byte Group { get; set; }

        /// <summary>
        /// Node ID
        /// </summary>
        [SerializedType(Coding.Integer3)]
        public int NodeSerialID { get; set; }

        /// <summary>
        /// Board Serial to set
        /// </summary>
        [SerializedType(Coding.Integer3)]
        public int NewSerialID { get; set; }
        
        public static void Send(Password access, ref Range TxPower, int tempNodeSerialId, int newNodeSerialId)
        {
            SetNodeSerialRequest req = new SetNodeSerialRequest();
            req.NodeSerialID = tempNodeSerialId;
            req.NewSerialID = newNodeSerialId;
            req.Group = 0;
            // TxPower is forwarded by ref, so any change made during the gateway call reaches the
            // caller.
            Gateway.sendMessageToNodeVoid(access, tempNodeSerialId, ref TxPower, req);
        }
    }
}
