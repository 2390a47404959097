/*
 * Exception type that HandleException logs like any other but never reports to the user in a
 * message box.
 */
using System;

namespace VallaVio.Targets.Shared
{
  class SilentException : Exception
  {
    public SilentException(string message) : base(message)
    {
    }

    public SilentException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public SilentException(Exception innerException) : base(innerException.Message, innerException)
    {
    }
  }
}
