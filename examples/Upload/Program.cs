// A calling app's part: dotnet run --project examples/Upload -- <serialNumber> <file>...
// Uploads each record file to the BI server (BI_SERVER_URL) and prints its status.
using System;
using System.Diagnostics;
using BusinessIntelligenceTransfer;
using BusinessIntelligenceTransfer.Statistics;
using TellaVik.Statistics.ControlConfig;

BusinessIntelligenceUploader.Context.ClientRandomUUID = Guid.NewGuid().ToString();
BusinessIntelligenceUploader.Context.ClientDeviceModel = Environment.MachineName;
BusinessIntelligenceUploader.Context.ClientCallerAppName = "UploadExample";
Trace.Listeners.Add(new ConsoleTraceListener());

AbiHandler handler = new AbiHandler(new SqliteDataHandler(null));
handler.SetConfigUtils(new ConfigUtils());
foreach (string file in args[1..])
{
    BIUploadStatus status = await handler.Handle(new BIFileInfo { FilePath = file, ClientSerialNumber = args[0] });
    Console.WriteLine($"{file}: {status}");
}
