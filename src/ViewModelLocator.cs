
/*
 * Hands out view models for binding. Each view model is created on first access, and that same
 * instance is returned on every later access, so all views that bind to one property share a
 * single instance.
 */
namespace MelvoRio
{
    public class ViewModelLocator
    {
        /// <summary>
        /// Each field stays null until its property is first read, so no view model is built before
        /// something asks for it.
        /// </summary>
        private ProcessViewModel processViewModel;
        private AdvertisingViewModel advertisingViewModel;
        private StreamWriterViewModel streamWriterViewModel;
        private PlayerViewModel playerViewModel;
        private RTMPViewModel rtmpViewModel;
        private LogsViewModel logsViewModel;
        private StatusMenuViewModel statusMenuViewModel;
        /// <summary>
        /// The first read constructs the ProcessViewModel and later reads reuse it; every property
        /// below follows the same pattern.
        /// </summary>
        public ProcessViewModel ProcessViewModel
        {
            get
            {
                if (processViewModel == null)
                {
                    processViewModel = new ProcessViewModel();
                }
                return processViewModel;
            }
        }
        /// <summary>
        /// Because creation waits for first access, any start-up work in a view model's constructor
        /// runs only when something first reads its property.
        /// </summary>
        public AdvertisingViewModel AdvertisingViewModel
        {
            get
            {
                if (advertisingViewModel == null)
                {
                    advertisingViewModel = new AdvertisingViewModel();
                }
                return advertisingViewModel;
            }
        }
        public StreamWriterViewModel StreamWriterViewModel
        {
            get
            {
                if (streamWriterViewModel == null)
                {
                    streamWriterViewModel = new StreamWriterViewModel();
                }
                return streamWriterViewModel;
            }
        }
        public PlayerViewModel PlayerViewModel
        {
            get
            {
                if (playerViewModel == null)
                {
                    playerViewModel = new PlayerViewModel();
                }
                return playerViewModel;
            }
        }
        public RTMPViewModel RTMPViewModel
        {
            get
            {
                if (rtmpViewModel == null)
                {
                    rtmpViewModel = new RTMPViewModel();
                }
                return rtmpViewModel;
            }
        }
        public LogsViewModel LogsViewModel
        {
            get
            {
                if (logsViewModel == null)
                {
                    logsViewModel = new LogsViewModel();
                }
                return logsViewModel;
            }
        }
        public StatusMenuViewModel StatusMenuViewModel
        {
            get
            {
                if (statusMenuViewModel == null)
                {
                    statusMenuViewModel = new StatusMenuViewModel();
                }
                return statusMenuViewModel;
            }
        }
    };
}
