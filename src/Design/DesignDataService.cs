/*
 * Implements IDataService with only a constructor that writes a debug log entry; ViewModelLocator
 * registers it instead of DataService in design mode.
 */
using log4net;
using SeamUploader.Model;

namespace SeamUploader.Design
{
    public class DesignDataService : IDataService
    {
        // log4net object for logging messages.
        private static readonly ILog Log = LogManager.GetLogger(typeof(DesignDataService));

        public DesignDataService()
        {
            Log.Debug("Creating design data service.");
        }
    }
}
