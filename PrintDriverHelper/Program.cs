/*
 * Starts the program named in the utility configuration, and logs the exception message if setup
 * or launch fails.
 */
using System;
using System.Diagnostics;
using Gardetec.PrintDriver.Utility;

namespace PrintDriverHelper
{
  class Program
  {
    static void Main(string[] args)
    {
      try
      {
        Utility.Initialize();
        Process.Start(Utility.GetConfig().printDriverApp);
      }
      catch (Exception e)
      {
        // Only the message is logged, not the stack trace, and Main then returns.
        Utility.WriteToLog(e.Message, true);
      }
    }
  }
}
