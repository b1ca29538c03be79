// Stand-in for the BI server, which is not part of this source. It decodes each upload, prints it,
// keeps it in Received, and answers with the control config file's content (empty without one).
// A test may have it refuse the next uploads (HTTP 503), as a server that is down does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using BusinessIntelligence.ProtoBuf;
using ProtoBuf;

namespace Stubs
{
    public sealed class BIServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _controlFile;

        public List<BITrackingClientReportData> Received { get; } = new List<BITrackingClientReportData>();

        public int FailNextUploads { get; set; }

        public BIServer(string prefix, string controlFile = null)
        {
            _controlFile = controlFile;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Listen);
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context = await _listener.GetContextAsync();
                if (FailNextUploads > 0)
                {
                    FailNextUploads--;
                    context.Response.StatusCode = 503;
                }
                else if (context.Request.HttpMethod == "POST")
                {
                    Receive(context.Request.InputStream);
                }
                string control = _controlFile != null && File.Exists(_controlFile) ? File.ReadAllText(_controlFile) : "";
                byte[] answer = Encoding.UTF8.GetBytes(control);
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        private void Receive(Stream body)
        {
            var upload = Serializer.Deserialize<BITrackingClientEncryptedData>(body);
            var report = Serializer.Deserialize<BITrackingClientReportData>(new MemoryStream(Convert.FromBase64String(upload.Package)));
            Console.WriteLine($"upload: track {upload.Track_ID}, protocol {upload.Track_ProtocolVer}, UUID {report.Client_RandomUUID}, model {report.Client_DeviceModel}, caller {report.Client_CallerAppName}, Code2 {report.Code2}");
            foreach (var set in report.BITrackingEventGroups)
            {
                foreach (var data in set.Client_Events)
                {
                    Console.WriteLine($"  event: OS {set.CallerOSVersion}, {data.EventCategory}, subject {data.EventSubject}, action {data.EventAction}, page {data.EventPage}");
                }
            }
            lock (Received)
            {
                Received.Add(report);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
