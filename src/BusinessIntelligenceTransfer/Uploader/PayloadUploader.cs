/*
 * Turns a payload of tracking event groups into a signed, encrypted protobuf report and posts it
 * to a server chosen from the system region and time zone. SendBIPayLoad validates the device data
 * and track ID, filters and blacklists the payload in place, fills the report, signs and wraps it
 * in _enReport, then calls SendSingleHttpClientPost, which reads _enReport. On an HTTP success the
 * source data is removed (the file, or its SQLite rows by GUID), and any control config in the
 * response is applied. The endpoints, the HttpClient, LastBIServer, the protocol version and the
 * server type are static and shared by every instance.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http;
using System.Threading;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Win32;
using System.Runtime;

using BusinessIntelligenceTransfer.Statistics;

using BusinessIntelligence.ProtoBuf;
using TellaVik.Statistics.ControlConfig;

namespace BusinessIntelligenceTransfer.Uploader
{
    sealed class PayloadUploader : IDisposable
    {
        #region Constructors

        /// <summary>
        /// Used as Track_ID when neither the context nor the caller supplies one; whatever ends up
        /// there must carry the two-character checksum prefix that ValidateBI checks.
        /// </summary>
        private string _trackID = "D0aE4fD9irzT5axpKKonTo2SMWiEndFhMz5/6zrD68qaQ=";
        /// <summary>
        /// GUIDs of the events in a .bidb payload, kept so that RemoveFile deletes exactly those
        /// rows after a successful send.
        /// </summary>
        private List<string> _uploadGuidList = new List<string>();

        /// <summary>
        /// Encoded key text, turned into the RSA public key by CryptoURLHelper.GetCode at send
        /// time.
        /// </summary>
        private string _rsaPublicKeyCode = "6b3RDudQMGZIsbPiKyarmzNgtaDLlmO+/4TAEyT2JPFK+wjt1YXv0+cIBGfcRCsN6xrt3m5+7WsT8riQyo9uG2u/qgxEBXX5ZLwQa7GLUwcbyoiC6t0Q2biy+7SlAsVOZ7GUoJ3x+QanJN58Jcannm10Pb9szbUs8nTFVR71WdFqVr3Hc4hf5wGpU4ONbrKZYvc27G24rDKXeb77DxVEHM/9hNH7tDCaOcbe22Z7QtGUUcOh1zgTuSyCQCFYSmg7/BrtpRKipCjVWz+FWkT/mcj4GDlXMdnCQoSY1YTom7Ac6kmZkLTuWUPC7jwuFrTMUli7n9CBa79+O+z20y7S4w==";
        /// <summary>
        /// Set by SendBIPayLoad and serialized by SendSingleHttpClientPost, so the two must run in
        /// that order on the same instance.
        /// </summary>
        private BITrackingClientEncryptedData _enReport;

        private const string _cnTimeZoneName = "China Standard Time";
        private const string _className = "PayloadUploader";

        /// <summary>
        /// Replaced by the instance passed to the constructor.
        /// </summary>
        private ConfigUtils _configUtils = new ConfigUtils();

        private bool _isDebug;

        /// <summary>
        /// Starts from CommonUtils.GetLastBIServer and is set to the integer of the chosen server
        /// type before each send attempt.
        /// </summary>
        public static int LastBIServer { get; set; }

        /// <summary>
        /// Runs once for the type: it decodes both endpoints, lets a non-empty BI_SERVER_URL
        /// environment variable replace both, and creates the single HttpClient with a 60-second
        /// timeout that all sends share.
        /// </summary>
        static PayloadUploader()
        {
            ServicePointManager.DefaultConnectionLimit = 10;
           
            string _destinationURLbase64 = "n3aNQh0uPbRe2GukXKF14pk9sNGsec7EwcXTy8nHWWnbTyPss4AB5Y5me4xDx9Gp+ZwQWtcnW9SVdwwNIYGlKF07qJ716KNjeUjTpndMq24=";
            string _destinationCNURLbase64 = "n3aNQh0uPbRe2GukXKF14pk9sNGsec7EwcXTy8nHWWnm1gJ+o225jywYBbYDClxF9RYler2Q5ptc/t5NeXvjw20ygJQ9Tg/JsZYBdHEjxt8=";

            using (CryptoURLHelper helper = new CryptoURLHelper())
            {
                _destination = helper.GetCode(_destinationURLbase64);
                _destinationCN = helper.GetCode(_destinationCNURLbase64);
            }
            string serverURL = Environment.GetEnvironmentVariable("BI_SERVER_URL");
            if (!string.IsNullOrEmpty(serverURL))
            {
                // With both endpoints equal, the region and time-zone choice no longer changes the
                // target.
                _destination = _destinationCN = serverURL;
            }

            LastBIServer = CommonUtils.GetLastBIServer();

            _singleHttpClient = new HttpClient();

            _singleHttpClient.Timeout = TimeSpan.FromSeconds(60); 
        }

        /// <summary>
        /// Example: version 3 gives "4.0", any other value gives "4.0a", and debug turns these into
        /// "4.0_D" or "4.0a_D". The field is static, so each new instance sets the version for all
        /// instances.
        /// </summary>
        internal PayloadUploader(ConfigUtils configUtils, bool isDebug = false, int version = 2)
        {
            if (!string.IsNullOrEmpty(BusinessIntelligenceUploader.Context.ClientTrackID))
            {
                _trackID = BusinessIntelligenceUploader.Context.ClientTrackID;
            }

            if (3 == version)
                _trackProtocolVer = "4.0";
            else
                _trackProtocolVer = "4.0a";
            _configUtils = configUtils;

            _isDebug = isDebug;
            if (isDebug)
            {
                _trackProtocolVer += "_D";
            }
        }
        #endregion

        /// <summary>
        /// Returns Success without sending or deleting when every group is empty, Fail after
        /// deleting the source when validation rejects it, the HTTP outcome otherwise, and SendFail
        /// on any exception. The payload dictionary is modified: GUIDs are cleared for .bidb files,
        /// and abnormal or blacklisted entries are removed.
        /// </summary>
        internal BIUploadStatus SendBIPayLoad(Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> payload, string recordFile, string trackid = "")
        {
            try
            {
                string rsaPublicKey = string.Empty;

                BITrackingClientReportData report = new BITrackingClientReportData(1);

                if (CheckIfPayloadEmpty(payload))
                {
                    BILog.Log(_className, "[SendBIPayLoad] Warning: Trying to update no data. Stop uploading process.", 173, true);
                    return BIUploadStatus.Success;
                }

                // A non-empty trackid argument takes precedence over the instance default.
                report.Track_ID = string.IsNullOrEmpty(trackid) ? _trackID : trackid;

                // The GUIDs are collected before filtering, so a successful send also deletes the
                // rows of events that the filters drop.
                if (recordFile.Contains(".bidb"))
                    _uploadGuidList = Payload2GuidList(payload);

                //checkcode2 / checksum  
                if (ValidateBI(report) == false)
                {
                    // A report that fails validation has its source data removed, so it is not
                    // picked up again.
                    try
                    {
                        RemoveFile(recordFile);
                    }
                    catch (Exception ex)
                    {
                        BILog.LogCritical(_className, "[ValidateBI] Exception while remove: " + ex.ToString(), 194);
                    }
                    return BIUploadStatus.Fail;
                }
                
                //Filter abnormal
                FilterAbnormalBI(payload);

                //Blacklist
                _configUtils.FilterBlacklist(payload);

                //Encode BI data
                string hashedText = String.Empty;
                report.Track_ProtocolVer = _trackProtocolVer;
                report.Track_Serial_Count = BusinessIntelligenceUploader.Context.TrackSerialCount;
                // The file's last write time is also hashed into Code below.
                report.Client_utcDateTime = File.GetLastWriteTimeUtc(recordFile); //The datetime for generate .bi time
                report.SerialNumber = "n/a";//useless
                report.Client_RandomUUID = BusinessIntelligenceUploader.Context.ClientRandomUUID;
                report.Client_DeviceModel = BusinessIntelligenceUploader.Context.ClientDeviceModel;
                report.Client_DeviceProductType = BusinessIntelligenceUploader.Context.ClientDeviceProductType;
                report.Client_CallerAppName = BusinessIntelligenceUploader.Context.ClientCallerAppName;
                report.Client_ManufacturingDate = BusinessIntelligenceUploader.Context.ClientManufacturingDate;
                // One event group is built per dictionary entry that remains after filtering and
                // blacklisting.
                report.BITrackingEventGroups = payload.Select(kvp => new BITrackingEventConfigSet(kvp.Key, kvp.Value.Client_Events)).ToList();
                // Code is a SHA-256 over the serial number, the UUID, the caller name and the file
                // time, in that order; it is null if hashing threw.
                report.Code = GetSha256HashCode(report.SerialNumber, report.Client_RandomUUID, report.Client_CallerAppName, report.Client_utcDateTime, out hashedText); //SHA256 checksum
                report.Code2 = _configUtils.GetConfigFlag();
                report.Code3 = BusinessIntelligenceUploader.Context.CheckCode;
                //encrypt checksum by RSA
                using (CryptoURLHelper helper = new CryptoURLHelper())
                {
                    rsaPublicKey = helper.GetCode(_rsaPublicKeyCode);
                    // Code holds the RSA-encrypted Base64 SHA-256 of the serialized report, and
                    // Package holds the Base64 protobuf of that same fully filled report.
                    _enReport = new BITrackingClientEncryptedData(1)
                    {
                        Track_ID = report.Track_ID,
                        Track_ProtocolVer = report.Track_ProtocolVer,
                        Code = helper.RSAEncrypt(rsaPublicKey, GetSha256HashForSign(report)),
                        Package = Convert.ToBase64String(ProtobufSerializer.PBSerialize(report)),
                    };
                }

                rsaPublicKey = ""; // release
                return SendSingleHttpClientPost(recordFile);
            }
            catch (Exception ex)
            {
                BILog.LogCritical(_className, "[SendBIPayLoad] Exception2: " + ex.ToString(), 243);
            }
            // Reached only through the exception handler above.
            return BIUploadStatus.SendFail;
        }
        /// <summary>
        /// The time is formatted as month/day/year with literal slashes and a 24-hour time with a
        /// colon before the milliseconds; the returned hash is null and hashedText is empty if an
        /// exception occurs.
        /// </summary>
        private byte[] GetSha256HashCode(string SN, string UUID, string Caller, DateTime Time, out String hashedText)
        {
            byte[] newValue = null;
            hashedText = String.Empty;
            try
            {
                String value = SN + UUID + Caller + Time.ToString("MM\\/dd\\/yyyy HH:mm:ss:fff");

                using (SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider())
                {
                    byte[] valueToBytes = System.Text.Encoding.UTF8.GetBytes(value);
                    newValue = sha256.ComputeHash(valueToBytes);
                }
                hashedText = value;
            }
            catch (Exception)
            {
            }

            return newValue; 
        }

        /// <summary>
        /// Joins the six values with the time formatted as yyyyMMddHHmmssfff and returns the Base64
        /// SHA-256, or an empty string on failure.
        /// </summary>
        private string GetSha256HashCodeV2(string TrackID, string SN, string Model, string UUID, string Caller, DateTime Time)
        {
            string newValue = String.Empty;
            try
            {
                String value = TrackID + SN + Model + UUID + Caller + Time.ToString("yyyyMMddHHmmssfff");

                using (SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider())
                {
                    byte[] valueToBytes = System.Text.Encoding.UTF8.GetBytes(value);
                    newValue = Convert.ToBase64String(sha256.ComputeHash(valueToBytes));
                }
            }
            catch (Exception)
            {
            }

            return newValue;
        }


        private static string _destination;
        private static string _destinationCN;      
        private static HttpClient _singleHttpClient;
        /// <summary>
        /// Every constructor overwrites this initial value.
        /// </summary>
        private static string _trackProtocolVer = "2.0e";
        /// <summary>
        /// Set on each send and read by the fallback check in SendSingleHttpClientPost.
        /// </summary>
        private static BIServerType _biServerType;

        #region pbSingleHttpClientPost_New

        /// <summary>
        /// The first attempt returns whatever SendBIRequest returns, including SendFail for a
        /// non-success HTTP status, so the fallback to the CN server below runs only when that
        /// attempt throws, such as on a timeout or network error.
        /// </summary>
        private BIUploadStatus SendSingleHttpClientPost(string recordFile)
        {
            BIUploadStatus biuploadStatus = BIUploadStatus.SendFail;
            // A null buffer skips both attempts; the method logs and returns SendFail.
            byte[] reportBuf = ProtobufSerializer.PBSerialize(_enReport);

            if (reportBuf != null)
            {
                try
                {
                    string BIServerURL = String.Empty;
                    _biServerType = GetBIServerType(CommonUtils.GetSystemRegion(),
                                                    CommonUtils.GetSystemTimeZone());
                    if (_biServerType == BIServerType.China)//CN BI Server
                    {
                        BIServerURL = _destinationCN;
                    }
                    else
                    {
                        BIServerURL = _destination;
                    }
                    LastBIServer = (int)_biServerType;
                    biuploadStatus = SendBIRequest(BIServerURL, reportBuf, recordFile);

                    return biuploadStatus;
                }
                catch (Exception ex)
                {
                    BILog.LogCritical(_className, "[SendSingleHttpClientPost] Exception: " + ex.ToString(),316);
                    biuploadStatus = BIUploadStatus.SendFail;
                }
                
                //Server GlobalIP veryfy machanism - If BIServerType==Detecting and TimeZone==CN(UTC+8), we will check if globIP correct
                bool bInGlobal = false;
                // A fallback is made only after the worldwide server was chosen and the system
                // time zone is China Standard Time. With automatic time zone on, that alone is
                // enough; with it off, the worldwide probe site must be unreachable while the CN
                // response check succeeds.
                if (_biServerType == BIServerType.WorldWide)
                {
                    if (CommonUtils.GetSystemAutoTimezoneFlag())
                    {
                        if (CommonUtils.GetSystemTimeZone() == _cnTimeZoneName)
                            bInGlobal = true;
                    }
                    else if (CommonUtils.GetSystemTimeZone() == _cnTimeZoneName)
                    {
                        if (!CommonUtils.TrySendWWSite("https://www.google.com") && CommonUtils.TrySendMSSiteWithCNResp())
                            bInGlobal = true;
                    }
                }

                if (bInGlobal)
                {
                    try
                    {
                        LastBIServer = (int)BIServerType.China;
                        biuploadStatus = SendBIRequest(_destinationCN, reportBuf, recordFile);
                        return biuploadStatus;
                    }
                    catch (Exception ex)
                    {
                        BILog.LogCritical(_className, "[SendSingleHttpClientPost] Exception: " + ex.ToString(),352);
                        biuploadStatus = BIUploadStatus.SendFail;
                    }
                }
            }
            else
            {
                BILog.Log(_className, "[SendSingleHttpClientPost] SendSingleHttpClientPost reportBuf is NULL!", 359, true);
            }
            return biuploadStatus;
        }

        /// <summary>
        /// Blocks on .Result, so network errors and timeouts surface as exceptions to the caller.
        /// On a success status it applies any control config in the body, removes the source data
        /// and returns Success. On any other status the data stays and SendFail is returned.
        /// </summary>
        private BIUploadStatus SendBIRequest(string dbiURL, byte[] reportBuf, string recordFile)
        {
            BIUploadStatus biuploadStatus = BIUploadStatus.SendFail;

            var byteArrayContent = new ByteArrayContent(reportBuf);
            byteArrayContent.Headers.ContentType = new MediaTypeHeaderValue("application/x-protobuf");
            HttpResponseMessage resp = _singleHttpClient.PostAsync(dbiURL, byteArrayContent).Result;
            
            if (resp.IsSuccessStatusCode)
            {
                string result = resp.Content.ReadAsStringAsync().Result;
                BILog.Log(_className, $"[SendBI] Send BI Success, url:{dbiURL}", 376, _isDebug);

                //Message Feedback     
                try
                {
                    // A body that is not a valid ControlCodeDto only logs a failure; the upload
                    // still counts as successful.
                    var controlCodeDto = JsonSerializer.DeserializeJSon<ControlCodeDto>(result);
                    if (controlCodeDto != null)
                    {
                        BILog.Log(_className, $"[SendBI] before update config:{_configUtils.ControlConfig.ConfigVersion}", 382, _isDebug);

                        _configUtils.UpdateConfig(controlCodeDto);

                        BILog.Log(_className, $"[SendBI] Update Config success:{controlCodeDto.ConfigVersion}", 384, _isDebug);
                    }
                }
                catch (Exception ex)
                {
                    BILog.Log(_className, $"[SendBI] Update Config failed:{ex.ToString()}", 389, true);
                }

                // Removal happens whether or not the config update worked.
                RemoveFile(recordFile);

                BILog.Log(_className, "[SendBI] Send FileItem and deleted: " + recordFile, 394, true);
                biuploadStatus = BIUploadStatus.Success;
            }
            else
            {
                BILog.Log(_className, "[SendBI] HTTP Send FileItem: " + recordFile + " failed", 399, true);
            }

            return biuploadStatus;
        }

        /// <summary>
        /// A .bidb path deletes only the SQLite rows in _uploadGuidList, and any other path deletes
        /// the whole file; exceptions are logged and not rethrown.
        /// </summary>
        private void RemoveFile(string fn)
        {
            try
            {
                if (fn.Contains(".bidb"))
                    SqliteHelper.DeleteSQLiteRecordByGuid(_uploadGuidList, fn);
                else File.Delete(fn);
            }
            catch (Exception ex)
            {
                BILog.LogCritical(_className, "[RemoveFile] Exception: " + ex.ToString(), 421);
            }
        }

        /// <summary>
        /// Copies every event GUID in order and blanks the GUID on the event itself, so the
        /// serialized report carries empty GUIDs.
        /// </summary>
        public List<string> Payload2GuidList(Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> payload)
        {
            List<string> outList = new List<string>();
            foreach (var configSet in payload.Values)
            {
                foreach (var eventData in configSet.Client_Events)
                {
                    outList.Add(eventData.GUID);
                    eventData.GUID = string.Empty;//clear
                }
            }
            return outList;
        }

        /// <summary>
        /// An empty dictionary also counts as empty.
        /// </summary>
        public bool CheckIfPayloadEmpty(Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> payload)
        {
            foreach (var configSet in payload.Values)
            {
                if (configSet.Client_Events.Count > 0)
                {
                    return false; // 发现非空，立即返回 false
                }
            }
            return true; // 全部为空，返回 true
        }

        /// <summary>
        /// Exact, case-sensitive comparison: region "CN" with "China Standard Time" gives China,
        /// while "CN" with any other zone, or any other region, gives WorldWide.
        /// </summary>
        private static BIServerType GetBIServerType(string region, string timeZoneType)
        {
            if((region == "CN") 
                  &&( timeZoneType == _cnTimeZoneName))
            {
                return BIServerType.China;
            }
            else
            {
                return BIServerType.WorldWide;
            }
            
        }
        #endregion

        #region Validation
        /// <summary>
        /// The checks run in this order: device info, then the track ID checksum, then the config
        /// rule. Example: in "6Bxyz" the bytes of "xyz" sum to 120+121+122 = 363, whose low 8 bits
        /// are 0x6B, so it passes and Track_ID becomes "xyz". The lowercase "6bxyz" fails, because
        /// the checksum is formatted in uppercase and compared exactly.
        /// </summary>
        private bool ValidateBI(BITrackingClientReportData uploadPayload)
        {
            if (ValidateDeviceInfo() == false)
            {
                return false;
            }

            SimpleCheckSum checkSum = new SimpleCheckSum();
             
            if (checkSum.ValidateCheckSumString(uploadPayload.Track_ID, out string validTrackId))
            {
                uploadPayload.Track_ID = validTrackId;
            }
            else 
            {
                BILog.Log(_className, "[ValidateBI] TrackID checksum failed", 478, true);
                return false;
            }

            if (!_configUtils.ValidateBIByConfig(validTrackId, BusinessIntelligenceUploader.Context.ClientDeviceModel))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// The UUID must be non-blank and at most 70 characters, and the model at most 64; a null
        /// model throws inside the try and yields false.
        /// </summary>
        private bool ValidateDeviceInfo()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(BusinessIntelligenceUploader.Context.ClientRandomUUID)
                || BusinessIntelligenceUploader.Context.ClientRandomUUID.Length > 70)
                {
                    BILog.Log(_className, "[ValidateDeviceInfo] Invalid DeviceUUID: " + BusinessIntelligenceUploader.Context.ClientRandomUUID, 501, true);
                    return false;
                }

                if (BusinessIntelligenceUploader.Context.ClientDeviceModel.Length > 64)
                {
                    BILog.Log(_className, "[ValidateDeviceInfo] Invalid Model: " + BusinessIntelligenceUploader.Context.ClientDeviceModel, 507, true);
                    return false;
                }
            }
            catch 
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Drops groups whose CallerOSVersion is missing or longer than 64 characters. Within the
        /// other groups it drops events whose category is empty or longer than 1024 characters, or
        /// whose action, subject or page is 0, and it drops any group left with no events. Groups
        /// are gathered during the loop and passed to payload.Remove afterwards, because a
        /// Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private void FilterAbnormalBI(Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> payload)
        {
            List<BITrackingEventConfigSet> needRemove = new List<BITrackingEventConfigSet>();

            foreach (var bi in payload.Values)
            {
                if (string.IsNullOrEmpty(bi.CallerOSVersion) || bi.CallerOSVersion.Length > 64)
                {
                    needRemove.Add(bi);
                    continue;
                }

                List<BITrackingEventDataSet> needRemoveData = new List<BITrackingEventDataSet>();
                foreach (var sub in bi.Client_Events)
                {
                    //Filter empty data
                    if (string.IsNullOrEmpty(sub.EventCategory) || (sub.EventCategory.Length > 1024))
                    {
                        needRemoveData.Add(sub);
                    }
                    else  if (sub.EventAction == 0 
                        || sub.EventSubject == 0 
                        || sub.EventPage == 0 
                        )
                    {
                        needRemoveData.Add(sub);
                    }
                             
                }
                // Removal goes through a separate list because Client_Events is being enumerated
                // in the loop above.
                bi.Client_Events.RemoveAll(e => needRemoveData.Contains(e));

                if (bi.Client_Events.Count == 0)
                {
                    needRemove.Add(bi);
                    continue;
                }
            }

            foreach (var bi in needRemove)
            {
                payload.Remove(bi);
            }
        }

        /// <summary>
        /// Returns the Base64 SHA-256 of the serialized report, or an empty string if serializing
        /// or hashing throws, in which case an empty string is what gets RSA-encrypted.
        /// </summary>
        private string GetSha256HashForSign(BITrackingClientReportData report)
        {
            string hashcode = string.Empty;
            try
            {
                SHA256 shaForValid = new SHA256CryptoServiceProvider();
                var bi = ProtobufSerializer.PBSerialize(report);
                hashcode = Convert.ToBase64String(shaForValid.ComputeHash(bi));
            }
            catch (Exception)
            {
            }
            return hashcode;
        }
        



        #endregion


        /// <summary>
        /// Holds no disposable resources and only suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
