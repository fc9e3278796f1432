/*
 * Plain Exception subtype with a parameterless constructor and no data of its own.
 */
using System;
using USB3GatewayFactory;
using Classes;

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
