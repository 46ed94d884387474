/*
 * Declares an exception type whose constructors optionally pass a message to the base Exception.
 */
using System;

namespace HwMgr.Devices
{
  // Exception for NTBD
  public class NonTransparentBridgeDeviceException : Exception
  {
    /// <summary>
    /// The given text becomes this exception's Message.
    /// </summary>
    public NonTransparentBridgeDeviceException(string message)
      : base(message)
    {
    }

    public NonTransparentBridgeDeviceException()
    {
    }
  }

}
