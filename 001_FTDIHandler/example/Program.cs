using System;
using System.Collections.Generic;
using FTDI_Handler;

namespace FTDIHandlerExample
{
    /// <summary>
    /// Lists the FTDI targets whose description starts with the first argument, then connects to the
    /// only one and prints it, or prints why it could not.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            FTDIHandler handler = new FTDIHandler { TargetDescrFilter = args.Length > 0 ? args[0] : string.Empty };

            List<TargetInfo> targets;
            handler.GetTargets(out targets);
            foreach (TargetInfo target in targets)
                Console.WriteLine("{0}: {1} ({2})", target.ID, target.Description, target.SN);

            if (!handler.Connect())
            {
                Console.WriteLine("Not connected: " + handler.LastError.ErrCode);
                Console.Write(handler.LastError.FTDIList);
                return 1;
            }

            Console.WriteLine("Connected: {0}, serial number {1}", handler.ConnectedDescription, handler.ConnectedSN);
            handler.Disconnect();
            return 0;
        }
    }
}
