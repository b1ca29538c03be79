/*
 * Base of a chain of handlers, where each handler links to the next. SetConfigUtils hands one
 * ConfigUtils down the whole chain, so call it on the head of the chain before Handle.
 */
using System.Threading.Tasks;
using TellaVik.Statistics.ControlConfig;

namespace BusinessIntelligenceTransfer.Statistics
{
    public abstract class BaseDataHandler : IDataHandler
    {
        protected IDataHandler _nextHandler;
        protected ConfigUtils _configUtils;
        public BaseDataHandler(IDataHandler next)
        {
            SetNext(next);
        }
        public void SetNext(IDataHandler next)
        {
            _nextHandler = next;
        }
        public void SetConfigUtils(ConfigUtils configUtils)
        {
            _configUtils = configUtils;
            if (_nextHandler != null)
            {
                _nextHandler.SetConfigUtils(configUtils);
            }
        }
        /// <summary>
        /// Starts as NoRecords and is overwritten by matching Handle calls. A later call that
        /// matches no handler returns the old value.
        /// </summary>
        protected BIUploadStatus _result = BIUploadStatus.NoRecords;
        public abstract Task<BIUploadStatus> Handle(BIFileInfo fileInfo);
    }
}
