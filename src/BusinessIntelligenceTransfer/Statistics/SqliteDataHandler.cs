/*
 * Handles paths containing ".bidb". SemanticsStatistics reads the SQLite data, and after a
 * successful read one PayloadUploader sends the records in repeated batch requests until the
 * statistics object reports nothing ready. Any other path goes to the next handler in the chain.
 */
using System;
using System.Threading.Tasks;
using TellaVik.Statistics.ControlConfig;
using BusinessIntelligenceTransfer.Uploader;
namespace BusinessIntelligenceTransfer.Statistics
{
    public class SqliteDataHandler : BaseDataHandler
    {
        /// <summary>
        /// Size passed to ExtractBatchSizeData for each upload request.
        /// </summary>
        private const int _uploadBatchSize = 30;
        private const string _className = "SqliteDataHandler";
        public SqliteDataHandler(IDataHandler next) : base(next) { }
        public override async Task<BIUploadStatus> Handle(BIFileInfo fileInfo)
        {
            if (fileInfo.FilePath.Contains(".bidb"))
            {
                using (SemanticsStatistics handler = new SemanticsStatistics(fileInfo.FilePath, fileInfo.ClientSerialNumber, _configUtils))
                {
                    _result = await handler.ParseSqliteData();
                    if (_result == BIUploadStatus.Success)
                    {
                        // Version 3 selects protocol "4.0", and this one uploader is reused for
                        // every batch.
                        using (PayloadUploader uploader = new PayloadUploader(_configUtils, fileInfo.IsDebugBI, 3))
                        {
                            // The loop ends only when RefreshReadyFlag clears ReadyToUpload; a
                            // failing batch does not stop it.
                            while (handler.ReadyToUpload)
                            {
                                BIUploadStatus batchResult = uploader.SendBIPayLoad(handler.ExtractBatchSizeData(_uploadBatchSize), fileInfo.FilePath, fileInfo.TrackID);
                                // A failed batch overwrites _result and later successes do not
                                // reset it, so the method reports the last failure whenever any
                                // batch failed.
                                if (batchResult != BIUploadStatus.Success) _result = batchResult;
                                handler.RefreshReadyFlag();                                
                            }
                        }
                       
                    }
                } 
            }
            else if (_nextHandler != null)
            {
                return await _nextHandler.Handle(fileInfo);
            }
            return _result;
        }
    }
}
