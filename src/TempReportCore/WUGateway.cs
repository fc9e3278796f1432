using System;
using USB3GatewayFactory;
using TempReportCore.Classes;

namespace TempReportCore.WUSB
{
  class GatewayException : Exception
  {
    public GatewayException()
      : base()
    {

    }
  }
}
