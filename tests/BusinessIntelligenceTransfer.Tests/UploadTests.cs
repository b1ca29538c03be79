/*
 * Runs the upload chain (an AbiHandler wrapping a SqliteDataHandler) against a local stub BI
 * server and checks the returned status, what the server received and what is left on disk. The
 * server, its control file and BusinessIntelligenceUploader.Context are static and shared by every
 * test, so the constructor resets them and test parallelization is turned off. Each test encrypts
 * JSON event records with the device serial number, writes them to an .abi file or a .bidb
 * database in its own temp directory, and then calls Handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BusinessIntelligence.ProtoBuf;
using BusinessIntelligenceTransfer.Statistics;
using BusinessIntelligenceTransfer.Uploader;
using Microsoft.Data.Sqlite;
using TellaVik.Statistics.ControlConfig;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BusinessIntelligenceTransfer.Tests
{
    public class UploadTests : IDisposable
    {
        private const string ServerUrl = "http://127.0.0.1:5089/";
        private const string SerialNumber = "SN0123456789";
        /// <summary>
        /// The stub reads this file on every request and sends its content back, so a test writes
        /// to it before calling Handle to choose the control config that Handle applies.
        /// </summary>
        private static readonly string ControlFile = Path.GetTempFileName();
        /// <summary>
        /// StartServer sets BI_SERVER_URL to the same address the stub listens on before the stub
        /// starts.
        /// </summary>
        private static readonly Stubs.BIServer Server = StartServer();
        /// <summary>
        /// Each test instance gets its own directory, and Dispose deletes it with everything in it.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        private readonly ConfigUtils _config = new ConfigUtils();

        private static Stubs.BIServer StartServer()
        {
            Environment.SetEnvironmentVariable("BI_SERVER_URL", ServerUrl);
            return new Stubs.BIServer(ServerUrl, ControlFile);
        }

        /// <summary>
        /// Context, the control file and Server are static, so each test starts by putting back
        /// known values: a valid track ID, a fresh UUID, an empty control config and no received
        /// uploads.
        /// </summary>
        public UploadTests()
        {
            BusinessIntelligenceUploader.Context.ClientTrackID = "A6TRACK1"; // checksum A6, then the track ID
            BusinessIntelligenceUploader.Context.ClientRandomUUID = Guid.NewGuid().ToString();
            BusinessIntelligenceUploader.Context.ClientDeviceModel = "TestModel";
            File.WriteAllText(ControlFile, "");
            // Without this, uploads from earlier tests would remain, and checks such as
            // Assert.Single or Server.Received[1] would fail.
            Server.Received.Clear();
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// A new chain is built for every call, but _config lives for the whole test, so a control
        /// config taken from one Handle call is still in effect for the next.
        /// </summary>
        private Task<BIUploadStatus> Handle(string path)
        {
            AbiHandler chain = new AbiHandler(new SqliteDataHandler(null));
            chain.SetConfigUtils(_config);
            return chain.Handle(new BIFileInfo { FilePath = path, ClientSerialNumber = SerialNumber });
        }

        /// <summary>
        /// The record is encrypted with a key built from the serial number, so a record made under
        /// another number cannot be read with SerialNumber; EventSubject and EventPage are fixed,
        /// and only the OS, category and action vary.
        /// </summary>
        private static string Record(string os, string category, int action = 1, string serialNumber = SerialNumber)
        {
            return new AesDesktopEncryptDecrypt(serialNumber).Encrypt(
                $"{{\"CallerOSVersion\":\"{os}\",\"EventCategory\":\"{category}\",\"EventAction\":{action},\"EventSubject\":104,\"EventPage\":2}}");
        }

        /// <summary>
        /// Every call writes to the same test.abi, so a later call replaces the earlier file; the
        /// records are joined with no separator.
        /// </summary>
        private string WriteAbi(params string[] records)
        {
            string path = Path.Combine(_dir, "test.abi");
            File.WriteAllText(path, string.Concat(records));
            return path;
        }

        /// <summary>
        /// Flattens the events group by group, so the order follows the groups, not the order the
        /// records had in the file.
        /// </summary>
        private static List<string> Categories(BITrackingClientReportData report)
        {
            return report.BITrackingEventGroups.SelectMany(g => g.Client_Events).Select(e => e.EventCategory).ToList();
        }

        [Fact]
        public async Task AbiFileUploadsAndServerConfigIsApplied()
        {
            File.WriteAllText(ControlFile, "{\"ConfigVersion\":\"7\"}");
            // Events are grouped by CallerOSVersion in the order each version first appears:
            // 10.0.22631 holds Launch and Click, and 10.0.26100 holds the second Launch, which
            // gives Launch, Click, Launch below.
            string path = WriteAbi(Record("10.0.22631", "Launch"), Record("10.0.26100", "Launch"), Record("10.0.22631", "Click"));

            Assert.Equal(BIUploadStatus.Success, await Handle(path));
            Assert.False(File.Exists(path));
            BITrackingClientReportData report = Assert.Single(Server.Received);
            // The two-character checksum "A6" is removed from the context's "A6TRACK1", leaving
            // "TRACK1".
            Assert.Equal("TRACK1", report.Track_ID);
            Assert.Equal(new[] { "10.0.22631", "10.0.26100" }, report.BITrackingEventGroups.Select(g => g.CallerOSVersion));
            Assert.Equal(new[] { "Launch", "Click", "Launch" }, Categories(report));
            Assert.Equal("7", _config.ControlConfig.ConfigVersion);
            // With the default culture and time zone the upload goes to server 0;
            // ChinaRegionAndTimeZoneRouteToChinaServer expects 1.
            Assert.Equal(0, PayloadUploader.LastBIServer);
        }

        [Fact]
        public async Task OldAbiFileIsDeletedUnsent()
        {
            string path = WriteAbi(Record("10.0.22631", "Launch"));
            // At 91 days old the file is deleted without being sent, and the call still reports
            // Success.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-91));

            Assert.Equal(BIUploadStatus.Success, await Handle(path));
            Assert.False(File.Exists(path));
            Assert.Empty(Server.Received);
        }

        [Fact]
        public async Task DatabaseUploadsInBatchesOf30AndRowsAreDeleted()
        {
            string path = Path.Combine(_dir, "test.bidb");
            using SqliteConnection connection = new SqliteConnection("Data Source=" + path);
            connection.Open();
            SqliteCommand command = connection.CreateCommand();
            // The schema script is read from the test output directory.
            command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Statistics", "BIRecord.sql"));
            command.ExecuteNonQuery();
            void AddRows()
            {
                command.CommandText = "INSERT INTO BIRecord (GUID, Record) VALUES ($guid, $record)";
                // 31 rows give one batch of 30 and one batch of 1.
                for (int i = 0; i < 31; i++)
                {
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("$guid", Guid.NewGuid().ToString());
                    command.Parameters.AddWithValue("$record", Record("10.0.22631", "Event" + i));
                    command.ExecuteNonQuery();
                }
            }

            AddRows();
            Assert.Equal(BIUploadStatus.Success, await Handle(path));
            Assert.Equal(new[] { 30, 1 }, Server.Received.Select(r => Categories(r).Count));
            Assert.All(Server.Received, r => Assert.Equal("4.0", r.Track_ProtocolVer));
            Assert.Empty(SqliteHelper.ReadBIRecords(path));

            // A first batch that the server refuses is reported, though the next one goes up.
            AddRows();
            // The stub answers the first batch of 30 with 503, then accepts the batch of 1. That
            // leaves 30 rows, and the count of received uploads goes from 2 to 3.
            Server.FailNextUploads = 1;
            Assert.Equal(BIUploadStatus.SendFail, await Handle(path));
            Assert.Equal(30, SqliteHelper.ReadBIRecords(path).Count());
            Assert.Equal(3, Server.Received.Count);
        }

        [Fact]
        public async Task UnknownFileGivesNoRecordsUntouched()
        {
            // A file that is neither .abi nor .bidb gives NoRecords and is left in place.
            string path = Path.Combine(_dir, "test.txt");
            File.WriteAllText(path, Record("10.0.22631", "Launch"));

            Assert.Equal(BIUploadStatus.NoRecords, await Handle(path));
            Assert.True(File.Exists(path));
        }

        /// <summary>
        /// "00" is a wrong checksum for TRACK1, and an empty UUID is refused; in both cases Fail is
        /// returned before anything is uploaded.
        /// </summary>
        [Theory]
        [InlineData("00TRACK1", "uuid")]
        [InlineData("A6TRACK1", "")]
        public async Task BadTrackIdChecksumOrEmptyUuidFails(string trackId, string uuid)
        {
            BusinessIntelligenceUploader.Context.ClientTrackID = trackId;
            BusinessIntelligenceUploader.Context.ClientRandomUUID = uuid;

            Assert.Equal(BIUploadStatus.Fail, await Handle(WriteAbi(Record("10.0.22631", "Launch"))));
            Assert.Empty(Server.Received);
        }

        [Fact]
        public async Task AbnormalAndBlacklistedEventsAreNotSent()
        {
            File.WriteAllText(ControlFile, "{\"ConfigVersion\":\"8\",\"Blacklist\":[\"Spam\"]}");
            // This first call only fetches the blacklist into _config, so the filtering is seen in
            // the second upload, which is Received[1].
            await Handle(WriteAbi(Record("10.0.22631", "Launch")));

            string path = WriteAbi(Record("10.0.22631", "Launch"), Record("10.0.22631", "Spam"),
                Record("10.0.22631", "NoAction", 0), Record("", "NoOS"), Record("10.0.26100", "Spam"));
            Assert.Equal(BIUploadStatus.Success, await Handle(path));
            BITrackingClientReportData report = Server.Received[1];
            Assert.Equal(new[] { "Launch" }, Categories(report));
            // Code2 carries the ConfigVersion of the applied control config.
            Assert.Equal("8", report.Code2);
        }

        [Fact]
        public async Task ChinaRegionAndTimeZoneRouteToChinaServer()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // Both the zh-CN culture and the Shanghai time zone are set. ClearCachedData makes
                // the time zone from TZ be read again instead of a cached one.
                CultureInfo.CurrentCulture = new CultureInfo("zh-CN");
                Environment.SetEnvironmentVariable("TZ", "Asia/Shanghai");
                CultureInfo.CurrentCulture.ClearCachedData();

                Assert.Equal(BIUploadStatus.Success, await Handle(WriteAbi(Record("10.0.22631", "Launch"))));
                Assert.Equal(1, PayloadUploader.LastBIServer);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                Environment.SetEnvironmentVariable("TZ", null);
                culture.ClearCachedData();
            }
        }

        [Fact]
        public async Task RecordUnderAnotherSerialNumberIsSkipped()
        {
            string path = WriteAbi(Record("10.0.22631", "Other", 1, "SN9876543210"));
            // A record that cannot be decrypted with SerialNumber counts as no record, so the file
            // is kept.
            Assert.Equal(BIUploadStatus.NoRecords, await Handle(path));
            Assert.True(File.Exists(path));

            // In a mixed file the unreadable record is skipped and the readable Launch is still
            // sent.
            Assert.Equal(BIUploadStatus.Success, await Handle(WriteAbi(Record("10.0.22631", "Other", 1, "SN9876543210"), Record("10.0.22631", "Launch"))));
            Assert.Equal(new[] { "Launch" }, Categories(Assert.Single(Server.Received)));
        }
    }
}
