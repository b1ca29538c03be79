/*
 * Handles one link of a handler chain. Paths containing ".abi" or ".rcd" are parsed into
 * statistics and uploaded, and any other path is passed to the next handler. A matching file last
 * written more than 90 days ago is deleted and reported as Success without being parsed. Otherwise
 * SemanticsStatistics parses the file, and only after a successful parse does PayloadUploader send
 * the payload; that upload status becomes the result.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TellaVik.Statistics.ControlConfig;
using BusinessIntelligenceTransfer.Uploader;
namespace BusinessIntelligenceTransfer.Statistics
{
    public class AbiHandler : BaseDataHandler
    {
        public AbiHandler(IDataHandler next) : base(next) { }
        public override async Task<BIUploadStatus> Handle(BIFileInfo fileInfo)
        {

            // Contains matches the marker anywhere in the path, not only as the extension.
            if (fileInfo.FilePath.Contains(".abi")||fileInfo.FilePath.Contains(".rcd"))
            {
                //Remove old abi
                try
                {
                    DateTime abiFileLastWriteTime = File.GetLastWriteTimeUtc(fileInfo.FilePath);
                    // Example: a file last written 100 days ago gives 100 > 90, so it is deleted
                    // instead of uploaded; a file exactly 90 days old is still processed.
                    if (DateTime.UtcNow > abiFileLastWriteTime + TimeSpan.FromDays(90))
                    {
                        File.Delete(fileInfo.FilePath);
                        BILog.Log("AbiHandler", "[Handle] Delete too old BI file without upload: " + fileInfo.FilePath, 29, true);
                        return BIUploadStatus.Success;
                    }
                }
                catch (Exception ex)
                {
                    // A failure while reading the time or deleting is only logged, and the file
                    // then goes on to parsing and upload.
                    BILog.LogCritical("AbiHandler", "[Handle] Exception while delete BI file: " + ex.ToString(),35);
                }

                using (SemanticsStatistics handler = new SemanticsStatistics(fileInfo.FilePath, fileInfo.ClientSerialNumber,_configUtils))
                {
                    _result = await handler.ParserAndStatistics();
                    if (_result == BIUploadStatus.Success) 
                    {
                        // The default version 2 makes the uploader send protocol "4.0a".
                        using (PayloadUploader uploader = new PayloadUploader(_configUtils, fileInfo.IsDebugBI))
                        {
                            _result = uploader.SendBIPayLoad(handler.UploadPayload, fileInfo.FilePath, fileInfo.TrackID);
                        }
                    }
                }

            }
            else if (_nextHandler != null)
            {
                return await _nextHandler.Handle(fileInfo);
            }
            // When the path does not match and there is no next handler, this returns whatever
            // _result already holds.
            return _result;
        }
    }
}
