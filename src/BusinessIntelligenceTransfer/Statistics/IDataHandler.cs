using TellaVik.Statistics.ControlConfig;
using System.Threading.Tasks;

namespace BusinessIntelligenceTransfer.Statistics
{
    /// <summary>
    /// One link in a chain of handlers that each process a record file and pass it on.
    /// </summary>
    public interface IDataHandler
    {
        /// <summary>
        /// Give next handle object to next-step.
        /// </summary>
        /// <param name="next"></param>
        void SetNext(IDataHandler next);

        /// <summary>
        /// Set reference of <code>ConfigUtils</code> to operate digital signature.
        /// </summary>
        /// <param name="configUtils"></param>
        void SetConfigUtils(ConfigUtils configUtils);

        /// <summary>
        /// Handle BIFileInfo obj.
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns>result of upload</returns>
        Task<BIUploadStatus> Handle(BIFileInfo fileInfo);
    }
}
