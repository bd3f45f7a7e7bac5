using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;
using SeamUploader.Design;
using SeamUploader.Model;

namespace SeamUploader.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Initializes the ViewModelLocator class.
        /// </summary>
        static ViewModelLocator()
        {
            // Bindings resolve view models through SimpleIoc via the service locator.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // The designer gets a stub data service, so MainViewModel properties must allow a
            // non-DataService service.
            if (ViewModelBase.IsInDesignModeStatic)
            {
                // Create design time view services and models
                SimpleIoc.Default.Register<IDataService, DesignDataService>();
            }
            else
            {
                // Create run time view services and models
                SimpleIoc.Default.Register<IDataService, DataService>();
            }

            // SimpleIoc returns the same MainViewModel instance every time it is resolved.
            SimpleIoc.Default.Register<MainViewModel>();
        }

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        public MainViewModel Main
        {
            get
            {
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        /// <summary>
        /// Cleans up all the resources.
        /// </summary>
        public static void Cleanup()
        {
        }
    }
}
