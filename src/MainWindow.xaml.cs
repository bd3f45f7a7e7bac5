/*
 * Runs the main window's lifecycle. On load it requires a successful login, then compares a
 * version number fetched over HTTPS with the running assembly's version and may offer an update.
 * Once content is rendered it scans drives already present, then subscribes to WMI volume-arrival
 * events. The event handler only queues drive names; a background loop drains that queue every 250
 * ms and passes each name to the view model. The shared _running flag, cleared on closing, stops
 * both the queuing and the loop, and closing also stops the watcher.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using log4net;
using SeamUploader.Model;
using SeamUploader.ViewModel;
using JalnebexCommon.Model;
using Version = SeamUploader.Model.Version;

namespace SeamUploader
{
   /// <summary>
   /// Interaction logic for MainWindow.xaml
   /// </summary>
   public partial class MainWindow
   {
      private static readonly ILog Log = LogManager.GetLogger(typeof(MainWindow));
      public MainViewModel ViewModel { get; set; }
      /// <summary>
      /// Read by the UI thread, the WMI callback thread and the polling task; once false, new drive
      /// events are dropped and the loop ends after its current pass.
      /// </summary>
      private bool _running = true;
      /// <summary>
      /// Carries drive names from the WMI callback thread to the polling task, so a thread-safe
      /// queue is required.
      /// </summary>
      private ConcurrentQueue<string> _removableDriveQueue = new ConcurrentQueue<string>();
      private ManagementEventWatcher _watcher;

      public MainWindow()
      {
         InitializeComponent();
         // If DataContext is not a MainViewModel, ViewModel stays null and the environment
         // switches and title are skipped.
         ViewModel = DataContext as MainViewModel;

         string[] cmdLine = Environment.GetCommandLineArgs();

         //check command line args
         if (ViewModel != null)
         {
            foreach (string str in cmdLine)
            {
               // The comparison is case-insensitive; if both /DEV and /EXP are given, whichever
               // comes later on the command line wins.
               if (str.ToUpper() == "/DEV")
               {
                  MainViewModel.Environment = AwsEnvType.Development;
               }
               if (str.ToUpper() == "/EXP")
               {
                  MainViewModel.Environment = AwsEnvType.Experimental;
               }
            }
            Title = ViewModel.Title;
         }

         // WindowClosing never sets e.Cancel, so closing always proceeds.
         Closing += (s, e) => WindowClosing(e);
      }

      private void WindowClosing(CancelEventArgs e)
      {
         try
         {
            Log?.Info("Seam File Uploader closing.");
            // Cleared first so the WMI handler stops queuing drives while teardown runs.
            _running = false;
            if (ViewModel != null) ViewModel.Running = false;
            _watcher?.Stop();
            ViewModelLocator.Cleanup();
         }
         catch (Exception ex)
         {
            Log?.Error("Error on attempting to close", ex);
         }
      }

      private void WatcherOnEventArrived(object sender, EventArrivedEventArgs e)
      {
         if (_running)
         {
            // Runs on a WMI thread, so it only queues the name instead of calling into the view
            // model.
            _removableDriveQueue.Enqueue(e.NewEvent.Properties["DriveName"].Value.ToString());
         }
      }

      protected override async void OnContentRendered(EventArgs e)
      {
         base.OnContentRendered(e);

         try
         {
            if (ViewModel != null)
            {
               // Handles drives inserted before the watcher exists, since the watcher reports only
               // later arrivals.
               await ViewModel.ScanForRemovableDrivesWithSeamFiles();
            }
         }
         catch (Exception ex)
         {
            Log.Error("Error handling removable drive on startup", ex);
         }

         _watcher = new ManagementEventWatcher();
         // EventType 2 of Win32_VolumeChangeEvent is a device arrival, so removals are not
         // reported.
         var query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2");
         _watcher.EventArrived += WatcherOnEventArrived;
         _watcher.Query = query;
         _watcher.Start();

         // Not awaited; the task runs until _running turns false.
         Task.Run(async () =>
                  {
                     while (_running)
                     {
                        if (_removableDriveQueue.Count > 0)
                        {
                           if (_removableDriveQueue.TryDequeue(out string drive))
                           {
                              try
                              {
                                 await ViewModel.HandleThumbDriveInsertion(drive);
                              }
                              catch (Exception exception)
                              {
                                 Log.Error($"Error handling {drive}", exception);
                              }
                           }
                        }
                        // Only one drive is taken per pass, so three queued drives take at least
                        // 750 ms of delays to handle.
                        Task.Delay(250).Wait();
                     }
                  });
      }

      private async void Window_Loaded(object sender, RoutedEventArgs e)
      {
         // Read again because this handler may run before anything else has used ViewModel.
         ViewModel = DataContext as MainViewModel;

         try
         {
            bool? login = null;
            if (ViewModel != null) login = await ViewModel.Login();
            // A missing view model or a null login result counts as a refusal and shuts the
            // application down.
            if (login == null || login == false)
            {
               Application.Current.Shutdown();
               return;
            }
         }
         catch(Exception ex)
         {
            Log.Error("Error attempting to log in", ex);
            Application.Current.Shutdown();
            return;
         }
         finally
         {
            // Clears any override cursor whether login succeeded, was refused or threw.
            Mouse.OverrideCursor = null;
         }
         ViewModel?.OnLoaded();
         // Runs synchronously on the UI thread; on any failure it returns an empty string, and
         // CheckForNewVersion then logs a warning and returns.
         string filename = GetLatestVersionFilename();
         CheckForNewVersion(filename);
         // Reached only after login and the update check; choosing Exit in the update dialog ends
         // the process first.
         this.InitialControl.Visibility = Visibility.Visible;
      }

      private void CheckForNewVersion(string filename)
      {
         if (string.IsNullOrEmpty(filename))
         {
            Log.Warn("Empty filename passed to CheckForNewVersion");
            return;
         }

         try
         {
            var regex = new Regex("(\\d+\\.\\d+\\.\\d+\\.\\d+)");
            Match m = regex.Match(filename);
            if (m.Success && m.Groups.Count > 1)
            {
               string onlineVersion = m.Groups[1].Value;
               string currentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

               Log.Info($"Most recent version is {onlineVersion}; current version is {currentVersion}");
               // Version here is SeamUploader.Model.Version through the alias, not System.Version.
               Version online = new Version(onlineVersion);
               Version current = new Version(currentVersion);
               if (online > current)
               {
                  ProgramUpdateDialog dlg = new ProgramUpdateDialog(online.ToString(), filename);
                  dlg.BringIntoView();
                  bool? result = dlg.ShowDialog();
                  // Only a true result combined with the Exit state stops the program; Continue,
                  // false or null fall through.
                  if (result == true)
                  {
                     UpdateState state = dlg.UpdateState;
                     if (state == UpdateState.Continue)
                     {
                        //continue processing
                     }
                     else if (state == UpdateState.Exit)
                     {
                        Environment.Exit(0);
                     }
                  }
               }
            }
         }
         catch (Exception ex)
         {
            Log.Error("Error attempting to check for new version", ex);
         }
      }

      private static string GetLatestVersionFilename()
      {
         try
         {
            using (WebClient wClient = new WebClient())
            {
               // Bypassing the cache keeps a stale cached response from hiding a newer release.
               wClient.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
               wClient.Headers["User-Agent"] = @"Mozilla/4.0 (Compatible; Windows NT 5.1; MSIE 6.0) (compatible; MSIE 6.0;" +
                                               @" Windows NT 5.1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";

               string url = $"https://{UrlInfo.GetBaseInstallerUrl(MainViewModel.Environment)}" +
                            "/installers/UPL/current/current";

               Log.Debug("Checking for latest version at " + url);
               // The whole response body is treated as the filename and is passed to the update
               // dialog unchanged.
               string filename = wClient.DownloadString(url);
               Log.Debug("Retrieved filename " + filename);
               return filename;
            }
         }
         catch (Exception ex)
         {
            // Only the message is logged, and execution falls through to return an empty string.
            Log.Error($"Error {ex.Message} attempting to get current online version.");
         }

         return "";
      }

      private void Window_KeyDown(object sender, KeyEventArgs e)
      {

      }
   }
}
