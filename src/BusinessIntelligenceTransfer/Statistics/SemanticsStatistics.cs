/*
 * Decrypts each line of a record file, or each row of a record database, with an AES helper built
 * from the serial number. It parses every decrypted JSON record twice, once as its event and once
 * as its caller setting, and keeps the pairs in read order. A file is grouped into UploadPayload
 * in one go; a database is handed out in batches through ExtractBatchSizeData, and
 * RefreshReadyFlag tells whether any records remain. A record that fails to decrypt or parse is
 * logged and skipped without stopping the read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BusinessIntelligence.ProtoBuf;
using TellaVik.Statistics.ControlConfig;

namespace BusinessIntelligenceTransfer.Statistics
{
    /// <summary>
    /// Reads the encrypted records of a record file or database and groups their events by set for upload.
    /// </summary>
    sealed class SemanticsStatistics : IDisposable
    {
        private const string _className = "SemanticsStatistics";
        private readonly string _filePath;
        private readonly string _serialNumber;
        /// <summary>
        /// Each pair comes from the same JSON record. The list only grows: _handedOut indexes into
        /// it, and Read appends to it on every call.
        /// </summary>
        private readonly List<(BITrackingEventConfigSet Set, BITrackingEventDataSet Event)> _records = new List<(BITrackingEventConfigSet, BITrackingEventDataSet)>();
        /// <summary>
        /// Number of records already given to batches; the Math.Min in ExtractBatchSizeData keeps
        /// it at or below _records.Count.
        /// </summary>
        private int _handedOut;

        public Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> UploadPayload { get; private set; }
        public bool ReadyToUpload { get; private set; }

        public SemanticsStatistics(string filePath, string serialNumber, ConfigUtils configUtils)
        {
            _filePath = filePath;
            _serialNumber = serialNumber;
        }

        public Task<BIUploadStatus> ParserAndStatistics()
        {
            // A file's lines carry no GUID, so the key is null. UploadPayload is assigned even
            // after a failed Read, and it is empty when nothing was read.
            BIUploadStatus status = Read(() => File.ReadAllLines(_filePath).Select(line => new KeyValuePair<string, string>(null, line)));
            UploadPayload = Group(_records);
            return Task.FromResult(status);
        }

        public Task<BIUploadStatus> ParseSqliteData()
        {
            // Database rows are not grouped here. Callers take them in batches and should check
            // ReadyToUpload, which this call sets.
            BIUploadStatus status = Read(() => SqliteHelper.ReadBIRecords(_filePath));
            RefreshReadyFlag();
            return Task.FromResult(status);
        }

        /// <summary>
        /// Hands out up to <paramref name="size"/> events not handed out yet, grouped in fresh sets.
        /// </summary>
        public Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> ExtractBatchSizeData(int size)
        {
            // Worked example with 31 records and a size of 30: the first call groups records 0–29
            // and sets _handedOut to 30, so ReadyToUpload stays true. The second call groups
            // record 30 and sets _handedOut to Min(31, 60) = 31, so the flag turns false.
            var batch = Group(_records.Skip(_handedOut).Take(size));
            _handedOut = Math.Min(_records.Count, _handedOut + size);
            return batch;
        }

        public void RefreshReadyFlag()
        {
            ReadyToUpload = _handedOut < _records.Count;
        }

        /// <param name="rows">Each record's GUID (null in a record file) and encrypted line.</param>
        private BIUploadStatus Read(Func<IEnumerable<KeyValuePair<string, string>>> rows)
        {
            // rows is a deferred delegate, so no file or database is touched before this check.
            // Without it, SQLite opened in ReadWrite mode would throw on a missing database rather
            // than create one.
            if (!File.Exists(_filePath))
            {
                return BIUploadStatus.PathFail;
            }

            using (AesDesktopEncryptDecrypt aes = new AesDesktopEncryptDecrypt(_serialNumber))
            {
                foreach (var row in rows())
                {
                    try
                    {
                        // Decryption under another serial number's key fails here, as the tests
                        // expect, and the record is skipped.
                        string record = aes.Decrypt(row.Value);
                        BITrackingEventDataSet data = JsonSerializer.DeserializeJSon<BITrackingEventDataSet>(record);
                        data.GUID = row.Key;
                        _records.Add((JsonSerializer.DeserializeJSon<BITrackingEventConfigSet>(record), data));
                    }
                    catch (Exception ex)
                    {
                        BILog.Log(_className, "[Read] Skip a record that can't be decrypted or parsed: " + ex.Message, 81, true);
                    }
                }
            }
            // The status counts every record held so far, not only those added by this call.
            return _records.Count == 0 ? BIUploadStatus.NoRecords : BIUploadStatus.Success;
        }

        /// <summary>
        /// Events are placed under fresh sets, never under the deserialized ones, in the order
        /// their CallerOSVersion first appears. For (22631, Launch), (26100, Launch), (22631,
        /// Click) the result is 22631: [Launch, Click] and 26100: [Launch]. Each group is stored as
        /// both key and value.
        /// </summary>
        private static Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> Group(IEnumerable<(BITrackingEventConfigSet Set, BITrackingEventDataSet Event)> records)
        {
            var payload = new Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet>();
            foreach (var (set, data) in records)
            {
                if (!payload.TryGetValue(set, out BITrackingEventConfigSet group))
                {
                    group = new BITrackingEventConfigSet(set, new List<BITrackingEventDataSet>());
                    payload[group] = group;
                }
                group.Client_Events.Add(data);
            }
            return payload;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
