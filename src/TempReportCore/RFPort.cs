/*
 * Drives a radio gateway through request and answer messages. It starts sessions, wakes single
 * nodes or groups, reads a node's task data, reads and writes the gateway owner, and discovers
 * nodes. The wake and collect operations send a request through Gateway and then call
 * WaitForScriptComplete. That call polls the gateway status until its script is NONE, so each step
 * finishes before the next one is sent. Node discovery repeats collect passes until a pass adds no
 * new node.
 */
using System;
using System.Collections.Generic;
using Classes;
using System.Diagnostics;
using System.Threading;

namespace TempReportCore
{
  public static class RFPort
  {
    /// <summary>
    /// Polls every 30 ms, and a null answer counts as still busy. Throws if the script has not
    /// reached NONE within 10 seconds.
    /// </summary>
    public static void WaitForScriptComplete()
    {
      var swatch = new Stopwatch();
      swatch.Start();

      Classes.DongleGetStatusRequest req = new Classes.DongleGetStatusRequest();
      while (true)
      {
        if (swatch.ElapsedMilliseconds > 10000)
        {
          throw new Exception("Gateway is not responding.");
        }

        Classes.DongleGetStatusAnswer ansv = Gateway.sendMessage(req);
        if (ansv == null)
        {
          Thread.Sleep(30);
          continue;
        }
        if (ansv.Script == Classes.Script.NONE)
          break;

        Thread.Sleep(30);
      }
    }

    public static void wakeUpGroup(int groupId)
    {
      StartNewSession();
      // Group = 1 with the group id placed in NodeSerialID; the wake duration is fixed at 4
      // seconds at medium range.
      Gateway.sendMessage(new Classes.WakeUpNodeRequest()
      { Group = 1, NodeSerialID = groupId, WakeUpDuretionSec = 4, Range = Classes.Range.Medium });
      WaitForScriptComplete();
    }

    /// <summary>
    /// TxPower is passed by ref but only read here. Steps: send a Sleep prescript with its errors
    /// ignored, restart the session, send a wake request and wait, then resend the request with
    /// zero duration to read the answer.
    /// </summary>
    public static void wakeUpNode(ref Classes.Range TxPower, int nodeSerialId, AccessControl.Password access)
    {
      try
      {
        Gateway.sendMessage(new Classes.RunPrescriptRequest()
        { NodeSerialID = nodeSerialId, Group = 0, PrescriptParam = 0, PrescriptCommand = Classes.PrescriptCommand.Sleep } );
      }
      catch (Exception) { }

      StartNewSession();

      byte duration = 4;
      // Example: a node that last answered 3 minutes ago gets a 1-second wake. Unknown nodes, or
      // nodes silent for 10 minutes or more, get 4 seconds.
      if (Gateway.nodesLastAnswers.ContainsKey(nodeSerialId))
      {
        if (DateTime.Now.Subtract(Gateway.nodesLastAnswers[nodeSerialId]).TotalMinutes < 10)
          duration = 1;
      }

      Classes.WakeUpNodeRequest req = new Classes.WakeUpNodeRequest();
      req.NodeSerialID = nodeSerialId;
      req.WakeUpDuretionSec = duration;
      req.Range = TxPower;
      // Without access data the request carries no domain or password fields.
      if (access != null)
      {
        req.DomPass = access.DomPass;
        req.DomainOrPassword = access.passwordHash;
      }
      Gateway.sendMessage(req);
      WaitForScriptComplete();

      // The loop runs with repeats from 5 down to 0, giving up to six attempts 50 ms apart. Any
      // exception, including one from WaitForScriptComplete, triggers a retry.
      int repeats = 5;

      while (repeats >= 0)
      {
        try
        {
          req.WakeUpDuretionSec = 0;
          Classes.WakeUpNodeAnswer ansv = Gateway.sendMessage(req);

          if (ansv != null)
          {
            // The answer's alarm timestamp is stored in both timestamp properties of the node.
            new RFNode(nodeSerialId).SecurityTimeStamp = ansv.AlarmTimeStamp;
            new RFNode(nodeSerialId).SecurityTimestampBatch = ansv.AlarmTimeStamp;
          }

          WaitForScriptComplete();
          return;
        }
        catch
        {
          repeats--;
          Thread.Sleep(50);
        }
      }

      // Reached only when all six attempts threw.
      throw new TimeoutException();
    }

    public static LogStatus readNodeTaskUDB(AccessControl.Password access, ref Classes.Range TxPower, int nodeSerialID,
                                              TasksUDBNo uDBNo, int Offset)
    {
      Classes.ReadNodeTasksUDBRequest req = new Classes.ReadNodeTasksUDBRequest();
      req.Group = 0;
      req.NodeSerialID = nodeSerialID;
      req.TasksUDBNo = uDBNo;
      req.Offset = Offset;
      req.Cnt = 0;

      ReadNodeTasksUDBAnswer clusterAnsv = Gateway.sendMessageToNode(access, nodeSerialID, ref TxPower, req);
      // The answer's Dat bytes are decoded as a LogStatus starting at offset 0.
      LogStatus res = SerializedStuct.fromBytes<LogStatus>(clusterAnsv.Dat, 0);
      
      return res;
    }

    public static void StartNewSession()
    {
      // Each call stops the current session before starting a new one.
      StopSession();
      Gateway.sendMessage(new Classes.RFTSessionStartRequest());
    }

    private static void StopSession()
    {
      Gateway.sendMessage(new Classes.RFTSessionStopRequest());
    }

    public static List<RFNode> collect()
    {
      StartNewSession();

      List<RFNode> result = new List<RFNode>();

      // The first pass wakes nodes for 4 seconds. Later passes use 0 and repeat until a pass adds
      // nothing new.
      collectNodes(4, ref result);
      collectNodes(0, ref result);

      int newNodesCount = 0;
      do
      {
        newNodesCount = 0;
        newNodesCount += collectNodes(0, ref result);
      } while (newNodesCount > 0);

      return result;
    }

    public static UInt32 readGatewayOwner()
    {
      Classes.ReadGatewayOwnerRequest req = new Classes.ReadGatewayOwnerRequest();
      Classes.ReadGatewayOwnerAnswer ansv = Gateway.sendMessage(req);
      // A missing answer is reported as owner 0.
      if (ansv == null)
        return 0;

      return ansv.OwnerID;
    }

    public static void setGatewayOwner(UInt32 newOwnerID)
    {
      Classes.WriteGatewayOwnerRequest req = new Classes.WriteGatewayOwnerRequest();
      req.OwnerID = newOwnerID;
      Gateway.sendMessage(req);
    }

    /// <summary>
    /// Adds only LoggerWEC_01 nodes whose serial number is not already in result. Returns how many
    /// it added, which ends the loop in collect when it reaches 0.
    /// </summary>
    private static int collectNodes(byte wakeup, ref List<RFNode> result)
    {
      // Uses 32 time slots at medium power for group 0.
      Gateway.sendMessage(new Classes.RFCollectRequest()
      {
        TimeSlots = 32, Group = 0, RFPower = Classes.Range.Medium,
        WakeUpDurationInSeconds = wakeup
      });

      WaitForScriptComplete();

      Classes.ReadCollectedAnswer ansv1 = Gateway.sendMessage(new Classes.ReadCollectedRequest());

      int newNodesCount = 0;
      foreach (Classes.NodeInfo answerNode in ansv1.Nodes)
      {
        if (answerNode.Type != RFNodeType.LoggerWEC_01)
          continue;

        if (result.Find(p => p.SerialNumber == answerNode.SerialNumber) != null)
          continue;

        RFNode newNode = new RFNode(answerNode.SerialNumber);
        newNode.Type = answerNode.Type;
        result.Add(newNode);

        newNodesCount++;
      }

      return newNodesCount;
    }
  }
}
