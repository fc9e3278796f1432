/*
 * Declares the header fields shared by every kind of batch request, so code can fill any batch
 * through this one interface without knowing its concrete type. The System import is needed only
 * for the three DateTime stamps.
 */
using System;

namespace Classes
{
    /// <summary>
    /// The common part of the batch requests (DataCommand.SET_BASE) that RFNode.runBatch fills in
    /// </summary>
    public interface BatchStruct
    {
        byte Group { get; set; }
        int NodeSerialID { get; set; }
        Range RFPower { get; set; }
        byte WakeupDiration { get; set; }
        DomPass DomPass { get; set; }
        uint DomainOrPassword { get; set; }
        byte BatchNumber { get; set; }
        byte WkpRtrLim { get; set; }
        byte NumberOfRetries { get; set; }
        DateTime InfoTimeStamp { get; set; }
        DateTime SecurityTimeStamp { get; set; }
        uint SecurityCheckDomain { get; set; }
        uint SecurityCheckPassword1 { get; set; }
        uint SecurityCheckPassword2 { get; set; }
        uint SecurityCheckPassword3 { get; set; }
        uint SecurityCheckPassword4 { get; set; }
        DateTime NewDateTime { get; set; }
        /// <summary>
        /// The reply fields the batch asks for. Each BatchFields code's attributes give the coding
        /// of its value.
        /// </summary>
        BatchFields[] ReplyDescriptors { get; set; }
    }
}
