/*
 * Routes all traffic between the application and the selected gateway, and dispatches the messages
 * the gateway pushes back. The typed sendMessage overloads and sendMessageToNode all end in the
 * private _sendMessage. It pads and logs the request and sends it through SendToDevice, which adds
 * a nonce and calls the factory held in the factory field. It then turns the answer's status byte
 * into an exception or a null result. sendMessageToNode wraps this in a retry loop that raises
 * transmit power, re-checks the dongle, wakes the node, and puts a low-battery node to sleep.
 * port_OnPromtMessage is the callback given to all three gateway factories: it parses pushed
 * messages by type, updates node properties, raises OnReport or OnAlarm, or registers datalog
 * pages and trims the pagesToDownload bookkeeping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

using TempReport.API;
using System.Threading;
using System.Diagnostics.Eventing.Reader;
using Serializer;
using Classes;
using System.Net.Sockets;

namespace TempReportCore
{
    /// <summary>
    /// Interface to Gateway
    /// </summary>
    public static class Gateway
    {
       
        #region Events and properties
        /// <summary>
        /// Raised from port_OnPromtMessage for pushed type 5 messages; exceptions thrown by
        /// subscribers are swallowed there.
        /// </summary>
        public delegate void OnReportEventHandler(ReadRFReportAnswer report);
        public static event OnReportEventHandler OnReport;

        /// <summary>
        /// Raised from port_OnPromtMessage for pushed type 6 messages; exceptions thrown by
        /// subscribers are swallowed there.
        /// </summary>
        public delegate void OnAlarmEventHandler(GetRFTAlarmAnswer report);
        public static event OnAlarmEventHandler OnAlarm;
        #endregion

        #region Private methods
        /// <summary>
        /// Source of the random pause used while polling the RF transceiver revision in
        /// sendMessageToNode.
        /// </summary>
        private static System.Random rnd = new System.Random();

        /// <summary>
        /// Time of the last successful sendMessageToNode exchange for each node serial; written
        /// only on success and never removed here.
        /// </summary>
        public static Dictionary<int, DateTime> nodesLastAnswers = new Dictionary<int,DateTime>();

        /// <summary>
        /// Set by _sendMessage whenever an answer passes the status checks, including the tolerated
        /// 0xE1 and 0xE8 cases.
        /// </summary>
        public static DateTime LastGatewayCorrectAnswerTime { get; set; }

    
        /// <summary>
        /// Node exchange that expects no payload: passing VoidNodeAnswer as T makes
        /// sendMessageToNode use sendMessageVoid and return null.
        /// </summary>
        public static void sendMessageToNodeVoid(AccessControl.Password access,int nodeSerialID, ref Range TxPower, SerializedStuct request)
        {
            Gateway.sendMessageToNode<Classes.VoidNodeAnswer>(access, nodeSerialID, ref TxPower, request);
            return;
        }

        /// <summary>
        /// Sends a request to an RF node, giving up after the 21st failure. Each size error,
        /// timeout or null answer increments attempts. At attempt counts 6, 8, 9 and 10, TxPower is
        /// raised one step (Low, Medium, High, VeryHigh, Extreme), and because it is passed by ref
        /// the caller keeps the raised level. Example: a node that never answers, starting at Low,
        /// is tried at Medium from attempt 6, High from 8, VeryHigh from 9 and Extreme from 10 on.
        /// </summary>
        public static T sendMessageToNode<T>(AccessControl.Password access, int nodeSerialID, ref Range TxPower, SerializedStuct request) where T : NodeAnswerStuct
        {
           


            T result = null;
            bool needToRepeat = false;
            bool needToDongleTest = false;
            // Counts failed tries only; success leaves the loop with the first answer.
            int attempts = 0;
            do
            {
                needToRepeat = false;
                // Power steps happen at the top of the iteration after a failure; Extreme has no
                // case, so it is the ceiling.
                switch (attempts)
                {
                    case 6:
                    case 8:
                    case 9:
                    case 10:
                        switch (TxPower)
                        {
                            case Range.VeryHigh:
                                TxPower = Range.Extreme;
                                break;
                            case Range.High:
                                TxPower = Range.VeryHigh;
                                break;                               
                            case Range.Medium:
                                TxPower = Range.High;
                                break;
                            case Range.Low:
                                TxPower = Range.Medium;
                                break;
                        }
                        break;
                }
                // A dongle check and node wake-up precede attempts 1, 6 and 10, and any attempt
                // that follows a low-battery answer.
                switch (attempts)
                {
                    case 1:
                    case 6:
                    case 10:
                        needToDongleTest = true;
                        break;
                }
                if (needToDongleTest)
                {
                    // Called before every dongle or node send in this method.
                    RFPort.WaitForScriptComplete();                   
                    try
                    {
                        var a = Gateway.sendMessage(new DongleGetRevisionRequest());
                        bool needUpdate = false;
                        // A firmware revision above 2014, or 2014 with build 5 or later, adds a
                        // wait until the RF transceiver reports both SINCE_RPLY and SINCE_RQ above
                        // 5.
                        if (a.FirmwareRevision.ToInt() > 2014)
                        {
                            needUpdate = true;
                        }
                        else if (a.FirmwareRevision.ToInt() == 2014)
                        {
                            if (a.FirmwareBuildNumber >= 5)
                            {
                                needUpdate = true;
                            }
                        }
                        if (needUpdate)
                        {
                            var swRFT = new Stopwatch();
                            swRFT.Start();
                            // Polls for at most 10 s, sleeping a random multiple of 10 ms between
                            // 0 and 390 ms. If the counters never pass 5, the loop just runs out
                            // and the wake-up goes ahead.
                            while (swRFT.ElapsedMilliseconds < 10000)
                            {
                                var rft = Gateway.sendMessage(new RFTRevisionRequest());
                                if (rft.SINCE_RPLY > 5 && rft.SINCE_RQ > 5) break;
                                System.Threading.Thread.Sleep(rnd.Next(40) * 10);
                            }
                            swRFT.Stop();
                        }
                    }
                    catch(Exception){}
                    
                    // Failures of the dongle check are ignored so the wake-up still runs;
                    // wakeUpNode also receives TxPower by ref.
                    RFPort.wakeUpNode(ref TxPower, nodeSerialID, access);
                    needToDongleTest = false;
                }
                try
                {
                    // The inner try gives one immediate resend after a size error or timeout. If
                    // that resend also fails, the exception reaches the outer handlers, which
                    // count the attempt.
                    try
                    {
                        RFPort.WaitForScriptComplete();
                        // Void requests go through sendMessageVoid, so no answer is parsed and
                        // result stays null.
                        if (typeof(T) == typeof(VoidNodeAnswer))
                        {
                           
                            Gateway.sendMessageVoid(request);
                        }
                        else
                        {
                             result = _sendMessage<T>(request);
                        }
                        

                    }
                    catch (Serializer.Serializer.WrongMessageSizeException)
                    {
                        RFPort.WaitForScriptComplete();
                        if (typeof(T) == typeof(VoidNodeAnswer))
                        {

                            Gateway.sendMessageVoid(request);
                        }
                        else
                        {
                            result = _sendMessage<T>(request);
                        }
                    }
                    catch (System.TimeoutException)
                    {
                        RFPort.WaitForScriptComplete();
                        if (typeof(T) == typeof(VoidNodeAnswer))
                        {

                            Gateway.sendMessageVoid(request);
                        }
                        else
                        {
                            result = _sendMessage<T>(request);
                        }
                    }
                    // A null parse for a typed request (no answer, a short answer, or a datalog
                    // error code) is treated as a timeout so it is retried.
                    if (result == null && typeof(T) != typeof(VoidNodeAnswer))
                    {
                        throw new System.TimeoutException();
                    }
                }
                catch (Serializer.Serializer.WrongMessageSizeException)
                {
                    // Retried after a 50 ms pause.
                    needToRepeat = true;
                    attempts++;
                    Thread.Sleep(50);
                }
                catch (System.TimeoutException)
                {
                    needToRepeat = true;
                    attempts++;
                    Thread.Sleep(50);
                }
                catch (LowBatteryException)
                {
                    // Low-battery answer: the node is marked with LowBatteryState -20, told to
                    // sleep, and given a forced dongle check on the next loop, after a 5 s wait.
                    new RFNode(nodeSerialID).LowBatteryState = -20;
                    needToRepeat = true;
                    attempts++;
                    needToDongleTest = true;
                    try
                    {
                        // The sleep prescript is sent once through the RunPrescriptRequest
                        // overload, without retries; any failure is ignored.
                        var sleepRequest = new RunPrescriptRequest();
                        sleepRequest.NodeSerialID = nodeSerialID;
                        sleepRequest.Group = 0;
                        sleepRequest.PrescriptParam = 0;
                        sleepRequest.PrescriptCommand = PrescriptCommand.Sleep;
                        Gateway.sendMessage(sleepRequest);
                    }
                    catch (Exception) { }
                    Thread.Sleep(5000);
                }

                // Because attempts grows by one per failure, the 21st failure ends the loop.
                if (attempts > 20)
                {
                    throw new TimeoutException("Logger is unavailable.");
                }
            } while (needToRepeat);


            // Reached only after a successful exchange.
            nodesLastAnswers[nodeSerialID] = DateTime.Now;
            var rfn = new RFNode(nodeSerialID);
            // Raises the state by one, working back up from the -20 set in the low-battery branch.
            rfn.LowBatteryState = rfn.LowBatteryState + 1;


            return result;
        }

        public static DongleRestarWiFiAnswer sendMessage(DongleRestarWiFiRequest request)
        {
            return _sendMessage<DongleRestarWiFiAnswer>(request);
        }

        /// <summary>
        /// Catch-all for requests whose static type is SerializedStuct. Overload resolution picks
        /// it only when no more specific overload matches, and the answer is always parsed as
        /// RefreshBatchAnswer.
        /// </summary>
        public static RefreshBatchAnswer sendMessage(SerializedStuct request)
        {

            return _sendMessage<RefreshBatchAnswer>(request);
        }

        public static DongleMezRevisionAnswer sendMessage(DongleMezRevisionRequest request)
        {
            return _sendMessage<DongleMezRevisionAnswer>(request);
        }

        public static DongleMezStatusAnswer sendMessage(DongleMezStatusRequest request)
        {
            return _sendMessage<DongleMezStatusAnswer>(request);
        }

 

        

        public static GetDatalogReportAnswer sendMessage(GetDatalogReportRequest request)
        {
            return _sendMessage<GetDatalogReportAnswer>(request);
        }

        public static GetRFTAlarmAnswer sendMessage(GetRFTAlarmRequest request)
        {
            return _sendMessage<GetRFTAlarmAnswer>(request);
        }


       
        public static DongleGetRevisionAnswer sendMessage(DongleGetRevisionRequest request)
        {
            return _sendMessage<DongleGetRevisionAnswer>(request);
        }

        public static DongleGetEEPROMTextAnswer sendMessage(DongleGetEEPROMTextRequest request)
        {
            return _sendMessage<DongleGetEEPROMTextAnswer>(request);
        }

        
        public static DongleSetEEPROMTextAnswer sendMessage(DongleSetEEPROMTextRequest request)
        {
            return _sendMessage<DongleSetEEPROMTextAnswer>(request);
        }


        public static GetRFTStatusAnswer sendMessage(GetRFTStatusRequest request)
        {
            return _sendMessage<GetRFTStatusAnswer>(request);
        }

        public static DongleGetStatusAnswer sendMessage(DongleGetStatusRequest request)
        {
            return _sendMessage<DongleGetStatusAnswer>(request);
        }
        /// <summary>
        /// Session start and stop expect no payload; error status bytes still surface as exceptions
        /// from _sendMessage.
        /// </summary>
        public static void sendMessage(RFTSessionStartRequest request)
        {
             sendMessageVoid(request);
        }

        public static void sendMessage(RFTSessionStopRequest request)
        {
             sendMessageVoid(request);
        }

        public static ReadGatewayOwnerAnswer sendMessage(ReadGatewayOwnerRequest request)
        {
            return _sendMessage<ReadGatewayOwnerAnswer>(request);
        }

        public static void sendMessage(WriteGatewayOwnerRequest request)
        {
            sendMessageVoid(request);
        }

        public static void sendMessage(RFCollectRequest request)
        {
            sendMessageVoid(request);
        }

       
        public static ReadCollectedAnswer sendMessage(ReadCollectedRequest request)
        {
            return _sendMessage<ReadCollectedAnswer>(request);
        }

        public static ReadRFReportAnswer sendMessage(ReadRFReportRequest request)
        {
            return _sendMessage<ReadRFReportAnswer>(request);
        }

      
        

        public static DongleWatchdogAnswer sendMessage(DongleWatchdogRequest request)
        {
            return _sendMessage<DongleWatchdogAnswer>(request);
        }


        public static void sendMessage(DongleSetTimeRequest request)
        {
            sendMessageVoid(request);
        }
        
        public static void sendMessage(WriteNodeTextUDBRequest request)
        {
            sendMessageVoid(request);
        }

        public static void sendMessage(DongleSetOutputRequest request)
        {
            sendMessageVoid(request);
        }

 

        public static void sendMessage(RFTRelayRequest request)
        {
            sendMessageVoid(request);
        }

        public static RFTRevisionAnswer sendMessage(RFTRevisionRequest request)
        {
            return _sendMessage<RFTRevisionAnswer>(request);
        }


#region Node


        /// <summary>
        /// Node reads go through the retrying sendMessageToNode; the plain sendMessage overloads
        /// send once.
        /// </summary>
        public static ReadNodeTasksUDBAnswer sendMessageToNode(AccessControl.Password access, int nodeSerialID, ref Range TxPower, ReadNodeTasksUDBRequest request)
        {
            return sendMessageToNode<ReadNodeTasksUDBAnswer>(access, nodeSerialID, ref TxPower, request);
        }

        public static ReadNodeLogsUDBAnswer sendMessageToNode(AccessControl.Password access, int nodeSerialID, ref Range TxPower, ReadNodeLogsUDBRequest request)
        {
            return sendMessageToNode<ReadNodeLogsUDBAnswer>(access, nodeSerialID, ref TxPower, request);
        }

        public static ReadNodeBinaryUDBAnswer sendMessageToNode(AccessControl.Password access, int nodeSerialID, ref Range TxPower, ReadNodeBinaryUDBRequest request)
        {
            return sendMessageToNode<ReadNodeBinaryUDBAnswer>(access, nodeSerialID, ref TxPower, request);
        }

        public static ReadNodeTextUDBAnswer sendMessageToNode(AccessControl.Password access, int nodeSerialID, ref Range TxPower, ReadNodeTextUDBRequest request)
        {
            return sendMessageToNode<ReadNodeTextUDBAnswer>(access, nodeSerialID, ref TxPower, request);
        }

        public static void sendMessage(RunPrescriptRequest request)
        {
            sendMessageVoid(request);
        }

        /// <summary>
        /// Single-shot wake-up request, with no retry or power escalation.
        /// </summary>
        public static WakeUpNodeAnswer sendMessage(WakeUpNodeRequest request)
        {
            return _sendMessage<WakeUpNodeAnswer>(request);
        }
#endregion


        /// <summary>
        /// Parses a raw answer. Byte 10 carries the battery impedance in its low four bits; the
        /// first 15 bytes are a header and are removed; the rest is deserialized as T from offset
        /// 0. Index 10 always exists because _sendMessage returns either null or an answer padded
        /// to 16 bytes. Example: byte 10 = 0x3A gives impedance value 0x0A.
        /// </summary>
        public static T _sendMessage<T>(SerializedStuct request) where T: SerializedStuct
        {
            var tmp = _sendMessage(request);
            if (tmp == null)
            {
                return null;
            }
            var impedance = tmp[10];
            
            tmp.RemoveRange(0, 15);
            var result = SerializedStuct.fromBytes<T>(tmp.ToArray(), 0);
            // Only node answers receive the impedance; other answer types ignore byte 10.
            if (result is NodeAnswerStuct)
            {
                (result as NodeAnswerStuct).BatteryImpedance = (BatteryImpedance)(impedance & 15);
            }
            return result;
        }
        /// <summary>
        /// Sends the request and drops the answer; _sendMessage still throws on error status bytes.
        /// </summary>
        public static void sendMessageVoid(SerializedStuct request)
        {
            var tmp = _sendMessage(request);
            
        }


        #endregion

        #region Public methods
        /// <summary>
        /// Returns false when no gateway is selected. Static-IP gateways count as connected without
        /// probing; others are checked by MAC through their factory.
        /// </summary>
        public static bool IsConnected()
        {
            if (factory == null)
                return false;
            if (factory.Factory == null)
                return false;
            if (factory.IsStaticIP)
                return true;
            return factory.Factory.IsAvailable(factory.Mac);
        }

        /// <summary>
        /// Forwards a cancellation notice to the selected gateway's factory; does nothing when none
        /// is selected.
        /// </summary>
        public static void CancelGatewayRequest()
        {
            if (factory != null && factory.Factory != null)
            {
                factory.Factory.UsedCanceledNotification();
            }
        }

        /// <summary>
        /// Lazily lists registered gateways in the order USB aggregator, Ethernet, Internet; each
        /// factory is queried only when enumeration reaches it.
        /// </summary>
        public static IEnumerable<RegisteredGatewayInfo> GetAllGateways()
        {
            foreach (var g in Gateway.factory0.GetInfo())
                yield return g;
            foreach (var g in Gateway.factory1.GetInfo())
                yield return g;
            foreach (var g in Gateway.factory2.GetInfo())
                yield return g;


        }

       
      
            
        #endregion


        

        #region Transport level

        /// <summary>
        /// All three factories share port_OnPromtMessage as the callback for messages the gateway
        /// sends without a request.
        /// </summary>
        private static GatewayFactory factory1 = new EthernetGatewayFactory(port_OnPromtMessage);
        /// <summary>
        /// Aggregates a USB factory and a USB3 factory behind one entry.
        /// </summary>
        private static GatewayFactory factory0 = new USB3GatewayFactory.UsbAgregatorGatewayFactory(port_OnPromtMessage, new USBGatewayFactory.UsbGatewayFactory(port_OnPromtMessage), new USB3GatewayFactory.Usb3GatewayFactory(port_OnPromtMessage));
        private static GatewayFactory factory2 = new InternetGatewayFactory(port_OnPromtMessage);
        /// <summary>
        /// The gateway used for traffic. It must be set before any send, because SendToDevice
        /// dereferences it without a null check.
        /// </summary>
        public static RegisteredGatewayInfo factory = null;

        /// <summary>
        /// Prefixes the payload with a fresh nonce and sends it to the selected gateway. Returns
        /// the gateway's answer, or null when the gateway is not reachable.
        /// </summary>
        public static List<byte> SendToDevice(List<byte> data)
        {
            byte currentNonce;
            // The stored nonce cycles through 1 to 254 and skips 0x1b, the byte also used as an
            // escape marker in the zero page built in port_OnPromtMessage. Example: 0x1a
            // increments to 0x1b and becomes 0x1c; 254 increments to 255 and wraps to 1.
            lock (nonceLocker)
            {
                nonce++;
                if (nonce == 0) nonce = 1;
                else if (nonce == 255) nonce = 1;
                else if (nonce == 0x1b) nonce = 0x1c;                
                currentNonce = nonce;                
            }

            // A second lock serializes the transfer itself, separately from nonce allocation.
            lock (SendToDeviceLocker)
            {
                List<byte> result= null;
                // Reachability is checked on every send. When the gateway is gone, nothing is
                // inserted and null is returned, which _sendMessage passes on as null.
                if (factory.IsStaticIP || factory.Factory.IsAvailable(factory.Mac))
                {
                    // Changes the caller's list: the nonce becomes byte 0.
                    data.Insert(0, currentNonce);
                    result = factory.Factory.SendMessage(factory.Mac, data);
                }
                return result;
            }
        }


         /// <summary>
         /// Parses messages pushed by the gateway. Byte 0 is the type and bytes 1-3 the node
         /// serial, most significant first; e.g. 0x01 0x02 0x03 gives 65536 + 512 + 3 = 66051. Text
         /// types update node text properties and type 3 updates alarm settings. Types 5 and 6
         /// raise events, and types 7 and 4 register datalog pages.
         /// </summary>
         private static void port_OnPromtMessage(List<byte> message)
        {
            var messageType = message[0];
            var serial = message[3] + message[2] * 256 + message[1] * 65536 ;
            
          
            // Text messages: 1 is the location, 2 the mission comment, and 8 to 11 are password
            // comments 0 to 3.
            if (messageType==1 || messageType == 2 || messageType == 8 || messageType == 9 || messageType == 10 || messageType == 11)
            {

                //Location, RFT Mission comment, TDex password				

                var length = message[27 + 1] + message[27] * 256;

               
                    // The text length sits at bytes 27-28, high byte first, and the text starts at
                    // byte 29. It ends at the first zero byte or after length bytes. Example:
                    // length 0x00 0x05 followed by "Lab" and a zero gives i = 3 and the text
                    // "Lab".
                    int i = 0;
                for (i = 0; i < length; i++)
                {
                    if (message[i + 28 + 1] == 0) break;
                }
                var text = System.Text.Encoding.UTF8.GetString(message.ToArray(), 28 + 1, i);

                if (messageType == 1)
                {
                    new RFNode(serial).Location = text;
                }
                else if (messageType == 2)
                {
                    new RFNode(serial).MissionComment = text;
                }
                else if (messageType == 8)
                {
                    new RFNode(serial).Password0Comment = text;
                }
                else if (messageType == 9)
                {
                    new RFNode(serial).Password1Comment = text;
                }
                else if (messageType == 10)
                {
                    new RFNode(serial).Password2Comment = text;
                }
                else if (messageType == 11)
                {
                    new RFNode(serial).Password3Comment = text;
                }


                    return;

            }
            else if (messageType==3)
            {

                //Predefined alarm settings
                var size = message[28];
                var offset = message[27];

                
                // Alarm settings are deserialized as AlarmTasks starting at byte 29.
                var alarmTask = SerializedStuct.fromBytes<AlarmTasks>(message.ToArray(), 28 + 1);
                new RFNode(serial).AlarmTask = alarmTask;
                return;

            }
            else
            {
                // Report: alarm source at byte 26, alarm flags at byte 27, sensor presence bits at
                // byte 28.
                if (messageType == 5)
                {
                    #region Report
                    //Report
                    var data = message.ToArray();

                    var report = new ReadRFReportAnswer();
                    report.NodeSerialID = serial;
                    report.ReportTime = DateTime.Now;
                    report.AlarmSrc = SerializedStuct.fromBytes<AlarmSrc>(data, 26);
                    report.AlarmFlags = (AlarmFlags)data[27];

                    // Sensors default to absent, so a cleared presence bit leaves NoSensor,
                    // Disabled and 0.
                    report.Sensor1Format = DataFormat.NoSensor;
                    report.Sensor1Type = SensorType.Disabled;
                    report.Sensor1Value = 0;

                    report.Sensor2Format = DataFormat.NoSensor;
                    report.Sensor2Type = SensorType.Disabled;
                    report.Sensor2Value = 0;

                    report.Sensor3Format = DataFormat.NoSensor;
                    report.Sensor3Type = SensorType.Disabled;
                    report.Sensor3Value = 0;


                    // Bits 0x40, 0x20 and 0x10 select sensors 1 to 3. Each present sensor takes
                    // four consecutive bytes: type, format, then a 16-bit value high byte first.
                    // Later sensors move forward when earlier ones are missing. Example: flag 0x50
                    // puts sensor 1 at bytes 29-32 and sensor 3 at bytes 33-36; value bytes 0x01
                    // 0x2C give 300.
                    byte sensorFlag = data[28];
                    var currentIdx = 29;
                    if ((sensorFlag & 0x40)!=0)
                    {
                        report.Sensor1Type = (SensorType)data[currentIdx++];
                        report.Sensor1Format = (DataFormat)data[currentIdx++];
                        report.Sensor1Value = data[currentIdx++] * 256;
                        report.Sensor1Value += data[currentIdx++];
                    }
                    if ((sensorFlag & 0x20) != 0)
                    {
                        report.Sensor2Type = (SensorType)data[currentIdx++];
                        report.Sensor2Format = (DataFormat)data[currentIdx++];
                        report.Sensor2Value = data[currentIdx++] * 256;
                        report.Sensor2Value += data[currentIdx++];
                    }
                    if ((sensorFlag & 0x10) != 0)
                    {
                        report.Sensor3Type = (SensorType)data[currentIdx++];
                        report.Sensor3Format = (DataFormat)data[currentIdx++];
                        report.Sensor3Value = data[currentIdx++] * 256;
                        report.Sensor3Value += data[currentIdx++];
                    }
                    // Subscriber exceptions are swallowed so they cannot break the transport
                    // callback.
                    if (OnReport != null)
                    {
                        try
                        {
                            OnReport(report);
                        }
                        catch
                        {
                        }
                    }
                    #endregion

                }
                else if (messageType == 6)
                {
                    #region alarm
                    //alarm
                    var data = message.ToArray();

                    

                    var report = new GetRFTAlarmAnswer();
                    report.SerialNumber = serial;
                    // The alarm timestamp is deserialized from byte 4; source and flags use the
                    // same offsets as reports.
                    report.AlarmTimeStamp = SerializedStuct.fromBytes<DateTimeWrapper>(data, 0 + 4).Value;
                    report.AlarmSrc = SerializedStuct.fromBytes<AlarmSrc>(data, 26);
                    report.AlarmFlags = (AlarmFlags)data[27];

                    if (OnAlarm != null)
                    {
                        try
                        {
                            OnAlarm(report);
                        }
                        catch
                        {
                        }
                    }

                    #endregion
                }
                else if (messageType == 7)
                {
                    #region single sweep buffer
                    //DL Single page report


                    var roll = message.ToArray();
                    // Single datalog page: 256 bytes copied from byte 38, with the mission
                    // timestamp at byte 34. The timestamp, formatted as ddMMyyyyHHmmss, keys the
                    // page in DataLogHistory and MQTTExport, and the page number is read from
                    // offset 1 of the page.
                    var page = new byte[256];
                    
                    System.Array.Copy(roll, 0 + 34 + 4, page, 0, 256);

                    var timestamp = SerializedStuct.fromBytes<DateTimeWrapper>(roll, 0 + 30 + 4).Value;
                    var key = timestamp.ToString("ddMMyyyyHHmmss");
                    int pageNumber = (int)DataLog.extractInt3(page, 1);
                    DataLogHistory.RegisterPage(serial, key, pageNumber, page);
                    MQTTExport.RegisterPage(serial, key, pageNumber, page);
                    var node = new RFNode(serial);
                    if (node != null)
                    {
                        // For the node's current mission, an extra page numbered one above this
                        // one is built to carry the node's location.
                        if (node.MissionTimeStamp == timestamp)
                        {
                            // Layout: the first byte is copied from the page, the page number goes
                            // in bytes 1-3 high byte first, then 0x1b 0x01 0x09 and the escaped
                            // location. Example: page 0x000102 gives zeroPageNumber 0x000103,
                            // written as 0x00 0x01 0x03.
                            int zeroPageNumber = (int)DataLog.extractInt3(page, 1) + 1;                            
                            var zeroPage = new List<byte>();
                            zeroPage.Add(page[0]);                            
                            zeroPage.Add((byte)((zeroPageNumber & 0x00FF0000) >> 16));
                            zeroPage.Add((byte)((zeroPageNumber & 0x0000FF00) >> 8));
                            zeroPage.Add((byte)((zeroPageNumber & 0x000000FF)));
                            zeroPage.Add(0x1b);
                            zeroPage.Add(0x01);
                            zeroPage.Add(0x09);
                            // Escapes location bytes: 0 becomes 0x1b 0x02 and 0x1b becomes 0x1b
                            // 0x04, so the zero appended afterwards is the only raw zero after the
                            // header.
                            foreach (var el in Encoding.UTF8.GetBytes(node.Location))
                            {
                                if (el == 0)
                                {
                                    zeroPage.Add(0x1b);
                                    zeroPage.Add(0x02);
                                }
                                else if (el == 0x1b)
                                {
                                    zeroPage.Add(0x1b);
                                    zeroPage.Add(0x04);
                                }
                                else
                                {
                                    zeroPage.Add(el);
                                }
                            }
                            zeroPage.Add(0);
                            // An extra zero is appended when the page would be exactly 256 bytes
                            // long.
                            if (zeroPage.Count == 256)
                                zeroPage.Add(0);
                            // This page goes only to DataLogHistory, not to MQTTExport.
                            DataLogHistory.RegisterPage(serial, key, zeroPageNumber, zeroPage.ToArray());
                        }
                    }
                    #endregion
                }
                else if (messageType == 4)
                {
                    #region collection
                    //Collection
                    var roll = message.ToArray();
                    // Collection part: its length is read by DataLog.extractInt2 at byte 27 and
                    // the data is copied from byte 29. The timestamp is at byte 4, and the page
                    // number again comes from offset 1 of the copied part.
                    var collectionPartLength = (int)DataLog.extractInt2(message, 23 + 4);
                    var collectionPart = new byte[collectionPartLength];
                    System.Array.Copy(roll, 0 + 25 + 4, collectionPart, 0, collectionPartLength);
                    var timestamp = SerializedStuct.fromBytes<DateTimeWrapper>(roll, 0 + 4).Value;
                    var key = timestamp.ToString("ddMMyyyyHHmmss");
                    int pageNumber = (int)DataLog.extractInt3(collectionPart, 1);
                    DataLogHistory.RegisterPage(serial, key, pageNumber, collectionPart);
                    MQTTExport.RegisterPage(serial, key, pageNumber, collectionPart);
                    // Download bookkeeping per serial. The code needs a pagesToDownload_init entry
                    // for every serial in pagesToDownload, because it reads that entry without
                    // checking.
                    lock (pagesToDownload)
                    {
                        if (pagesToDownload.ContainsKey(serial))
                        {
                            var dls = pagesToDownload[serial];
                            // An init value of -1 means the list has not been seeded yet. It is
                            // filled with every page from the highest listed page (or 0) up to
                            // pageNumber - 1, and init records the resulting count. Example: with
                            // an empty list and page 100 arriving, pages 0-99 are added and init
                            // becomes 100.
                            if (pagesToDownload_init[serial] == -1)
                            {
                                var tmp = 0;
                                foreach (var el in dls)
                                {
                                    if (el > tmp) tmp = el;
                                }
                                for (int pageNum = tmp; pageNum < pageNumber; pageNum++)
                                {
                                    dls.Add(pageNum);
                                }
                                if (pagesToDownload_init.ContainsKey(serial))
                                {
                                    pagesToDownload_init[serial] = dls.Count;
                                }
                            }

                            // Drops pages at or above the one just received, and pages more than
                            // 512 below it. Example: with pages 0-99 listed and page 40 arriving,
                            // pages 40-99 are removed, leaving 40 entries.
                            dls.RemoveAll((pageToDelete) =>
                            {
                                if (pageToDelete >= pageNumber)
                                {
                                    return true;
                                }

                                if (pageToDelete < (pageNumber - 512))
                                {
                                    return true;
                                }
                                return false;
                            });
                            // The count follows the list size after each trim, and is updated only
                            // if an entry already exists.
                            if (pagesToDownload_count.ContainsKey(serial))
                            {
                                pagesToDownload_count[serial] = dls.Count;
                            }
                        }
                    }
                    #endregion
                }
            }


        }




        /// <summary>
        /// Per-serial list of page numbers still expected; type 4 messages seed and trim it while
        /// port_OnPromtMessage holds a lock on this dictionary.
        /// </summary>
        public static Dictionary<int, List<int>> pagesToDownload = new Dictionary<int, List<int>>();
        /// <summary>
        /// Per-serial seed marker: -1 until the list is seeded, then the list size right after
        /// seeding.
        /// </summary>
        public static Dictionary<int, int> pagesToDownload_init = new Dictionary<int, int>();
        /// <summary>
        /// Per-serial list size after the latest trim.
        /// </summary>
        public static Dictionary<int, int> pagesToDownload_count = new Dictionary<int, int>();


        /// <summary>
        /// Held for a whole _sendMessage exchange, so one request and its status handling finish
        /// before the next starts.
        /// </summary>
        private static readonly object Locker = new object();

        private static object SendToDeviceLocker = new object();


        private static object nonceLocker = new object();
        /// <summary>
        /// Last nonce handed out; read and written only under nonceLocker.
        /// </summary>
        private static byte nonce = 0;


        /// <summary>
        /// Thrown by _sendMessage for status 0xE9; sendMessageToNode answers it with a sleep
        /// command and a delayed retry.
        /// </summary>
        public class LowBatteryException : System.Exception
        {
            public LowBatteryException()
            {
                
            }
        }

        /// <summary>
        /// Sends a request and checks the status byte at index 1 of the answer. Returns the raw
        /// answer or null, or throws.
        /// </summary>
        private static List<byte> _sendMessage(SerializedStuct request)
        {

            lock (Locker)
            {
                try
                {
                    // Status and report polls are not logged unless Settings.IsDumpAllMessages is
                    // set.
                    bool dump = true;
                    if (request is DongleGetStatusRequest)
                    { dump = false; }
                    if (request is ReadRFReportRequest)
                    { dump = false; }


                    if (Settings.IsDumpAllMessages)
                    {
                        dump = true;
                    }

                    List<byte> mess = new List<byte>();
                    mess.AddRange(request.ToBytes());
                    // Requests are padded with zeros to at least 15 bytes.
                    while(mess.Count<15)
                        mess.Add(0);

                    if (dump)
                    {
                        TextLog.Write("Sending to port: " + request.GetType().ToString() + "    " + mess.ToArray().ToHexString());
                    }

                   
                    var answerBytes = SendToDevice(mess);                                                       
                    #region analize answer

                    // No answer (gateway unreachable) or fewer than 3 bytes gives null, which
                    // sendMessageToNode treats as a timeout for typed requests.
                    if (answerBytes == null)
                    { 
                        return null; 
                    }
                    if (answerBytes.Count < 3)
                    { 
                        return null; 
                    }
                    if (dump)
                        TextLog.Write("Received bytes: " + answerBytes.ToArray().ToHexString());
                    #endregion
                    while (answerBytes.Count < 16) answerBytes.Add(0);

                    // Answers are padded to 16 bytes first, which keeps index 10 readable in
                    // _sendMessage<T>. Status 0xE9 is the low-battery code.
                    if (answerBytes[1] == 0xE9)
                    {
                        // Low battery condition for RF-Node
                        throw new LowBatteryException();
                    }
                    // Codes 0xE2 and 0xF1 both become timeouts, which sendMessageToNode retries.
                    if (answerBytes[1] == 0xE2) // Radio communication timeout with RF-Node
                    {
                        throw new System.TimeoutException();


                    }
                    if (answerBytes[1] == 0xF1)
                    {
                        throw new System.TimeoutException();
                    }
                    // Code 0xE1 passes only for alarm requests; for any other request it is a
                    // timeout.
                    if (answerBytes[1] == 0xE1)
                    {
                        // Alarm-condition in RF-Node, is a short-duration condition
                        if (!(request is GetRFTAlarmRequest))
                        {
                            throw new System.TimeoutException();
                        }
                    }
                    else if (answerBytes[1] == 0xE8)
                    {
                        // Code 0xE8 passes only for a RunPrescriptRequest with StopOrRun and
                        // parameter 0; other requests get a timeout.
                        var isDeviceInStopNowScriptCommand = false;
                        var requestAsRunPrecreipt = request as RunPrescriptRequest;
			            if (requestAsRunPrecreipt != null) 
			            {
				            if (requestAsRunPrecreipt.PrescriptCommand == PrescriptCommand.StopOrRun) {
					            if (requestAsRunPrecreipt.PrescriptParam == 0)
                                    {
                                        isDeviceInStopNowScriptCommand = true;
                                    }
			            }
                        }
                        if (!isDeviceInStopNowScriptCommand)
                        {
                            throw new System.TimeoutException();
                        }
                    }
                    else if (answerBytes[1] == 0xE3) //  Illegal or unsupported command parameters
                    { 
                        // Code 0xE3 throws a plain Exception, which sendMessageToNode does not
                        // catch, so it is not retried.
                        throw new Exception("Dongle answer: Illegal parameters on " + request.ToString());
                    }
                    else if (answerBytes[2 - 1] == 0)
                    {
                        // Command successful:
                    }
                    else
                    {

                        // Dongle generated error message, no RF-Node reply expected/required.
                        if (request is GetDatalogReportRequest)
                        {
                            // Other nonzero codes: datalog report requests get null, alarm
                            // requests pass with the answer, and all others throw a timeout with
                            // the code in decimal.
                            return null;
                        }
                        else if (!(request is GetRFTAlarmRequest))
                        {
                            if (dump)
                            {
                                TextLog.Write(string.Format("!!!!!!!!!!! Received error = 0x{0:X}", answerBytes[2 - 1]));
                            }
                            throw new System.TimeoutException("RF Node error : " + answerBytes[1]);
                        }
                    }
                    // Reached on success and on the tolerated codes.
                    LastGatewayCorrectAnswerTime = DateTime.Now;
                    return answerBytes;
                }
                catch (TimeoutException ex)
                {
                    throw ex;
                }
                catch (LowBatteryException ex)
                {
                    throw ex;
                }
                catch (Exception)
                {
                    throw;
                }
            }
            
               
            
           
        }
#endregion
    }
        
}
