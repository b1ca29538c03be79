// Starts the stand-in BI server: dotnet run --project stubs/BIServer -- http://127.0.0.1:5080/ [control.json]
using System;
using System.Threading;

using (new Stubs.BIServer(args[0], args.Length > 1 ? args[1] : null))
{
    Console.WriteLine("BI stand-in server listening on " + args[0]);
    Thread.Sleep(Timeout.Infinite);
}
