/*
 * Loads log4net's settings from the application's configuration file before WPF startup continues.
 */
using System.Windows;
using log4net.Config;

namespace SeamUploader
{
   public partial class App
   {
      protected override void OnStartup(StartupEventArgs e)
      {
         XmlConfigurator.Configure();
         base.OnStartup(e);
      }
   }
}
