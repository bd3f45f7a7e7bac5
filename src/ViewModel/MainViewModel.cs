/*
 * Runs the seam-file upload window. It signs the user in through a dialog and a privacy-policy
 * check, finds removable drives whose NorvoRio subfolders hold .log files, asks whether to upload
 * them and runs the upload. For each accepted drive the work goes: scan, status query, PUT of
 * files the service reports as not found, repeated status polling, then a summary, an optional
 * report and optional deletion. UploadProgressText and UploadProgressValue are raised along the
 * way for the progress window. The flags _uploadInProgress, _uploadCancelled and _fatalError carry
 * cancellation and fatal service replies between these steps. Most members cast the injected
 * service to DataService, so they need the run-time service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using log4net;
using Mouse = System.Windows.Input.Mouse;
using JalnebexCommon.Utilities;
using GalaSoft.MvvmLight;
using SeamUploader.Model;
using JalnebexCommon.Model;

namespace SeamUploader.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// This is a DesignDataService in design mode. Direct casts to DataService on it then throw
        /// InvalidCastException; only UserType and the DataService property check the type first.
        /// </summary>
        private readonly IDataService _dataService;
        /// <summary>
        /// Set by GetFileUploadStatus when the service rejects the user. HandleFatalError reads it
        /// and shuts the application down.
        /// </summary>
        private bool _fatalError;
        /// <summary>
        /// Set true when the user agrees to upload. It is cleared by CancelUpload or a fatal
        /// status, and it gates both file collection and each upload.
        /// </summary>
        private bool _uploadInProgress;
        /// <summary>
        /// When true, the prompt to delete files from the drive is skipped.
        /// </summary>
        private bool _uploadCancelled;
        /// <summary>
        /// Created and closed only inside Dispatcher.Invoke, because it is a window owned by the UI
        /// thread.
        /// </summary>
        private UploadProgressWindow _uploadProgressWindow = null;

#pragma warning disable 414
        /// <summary>
        /// Checked together with _uploadInProgress. While it is false, no files are added to the
        /// upload list and none are uploaded.
        /// </summary>
        public bool Running = true;
#pragma warning restore 414        

        // log4net object for logging messages.
        private static readonly ILog Log = LogManager.GetLogger(typeof(MainViewModel));

        private string _userName = "";
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the MainViewModel class.
        /// </summary>
        public MainViewModel(IDataService dataService)
        {
            Log.Info("Creating main view model.");

            _dataService = dataService;
        }

        public DataService DataService => _dataService as DataService;

        public async Task<string> GetNorvorioSetting(string key)
        {
            return await ((DataService)_dataService).GetNorvorioSetting(key);
        }

        /// <summary>
        /// Static and backed by DataService.Environment, so every instance shares the one value. It
        /// selects the upload URL and the Title text.
        /// </summary>
        public static AwsEnvType Environment
        {
            get { return Model.DataService.Environment; }
            set
            {
                Model.DataService.Environment = value;
                Log.Info(string.Format("Environment: {0}", value));
            }
        }

        public string Title => 
            Environment == AwsEnvType.Development ? "NorvoRio Seam Uploader ---- DEVELOPMENT ONLY ----" : 
            Environment == AwsEnvType.Experimental ? "NorvoRio Seam Uploader ---- EXPERIMENTAL ----" : "NorvoRio Seam Uploader";

        /// <summary>
        /// Without a DataService, it returns a value cast from uint.MaxValue instead of a real user
        /// type.
        /// </summary>
        public UserType UserType
        {
            get
            {
                if (_dataService is DataService ds)
                {
                    return ds.UserType;
                }

                Log.Error("Attempt to retrieve user type in design mode.");
                return (UserType)uint.MaxValue;
            }
        }

        /// <summary>
        /// Returns true only when the dialog is accepted, the status call succeeds and the service
        /// does not require policy acceptance. Every path that returns false also closes the main
        /// window.
        /// </summary>
        public async Task<bool> Login()
        {
            var loginDlg = new LoginDialog(_userName);
            if (loginDlg.ShowDialog() == true)
            {
                // retrieve settings for this user
                ((DataService)_dataService).UserName = loginDlg.UserName;

                Mouse.OverrideCursor = Cursors.Wait;
                var showPrivacyPolicyDialog = false;

                try
                {
                    // A true result here means the user still has to accept the policy, which
                    // blocks sign-in below.
                    showPrivacyPolicyDialog = await ((DataService)_dataService).GetUserPrivacyPolicyAcceptedStatus(loginDlg.UserName);
                }
                catch (Exception ex)
                {
                    Log.Error("Error getting privacy policy accepted status", ex);
                    // On failure the main window closes and the sign-in is refused.
                    Application.Current?.MainWindow?.Close();
                    return false;
                }
                finally
                {
                    // Runs on both the normal path and the early return above, so the wait cursor
                    // is always cleared.
                    Mouse.OverrideCursor = null;
                }

                var acceptedPolicy = true;

                if (showPrivacyPolicyDialog)
                {
                    MessageBox.Show("User " + loginDlg.UserName + " must log in to NorvoRio Live to accept the most recent Privacy Policy and Terms of Use.", "Acceptance required", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    Application.Current?.MainWindow?.Close();
                    acceptedPolicy = false;
                }

                return acceptedPolicy;
            }

            Application.Current?.MainWindow?.Close();
            return false;
        }

        public string ProgramVersion => FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

        public string UserName => ((DataService)_dataService).UserName;

        #endregion

        #region GUI Properties

        /// <summary>
        /// Raised on load so bindings read the user name set during Login.
        /// </summary>
        public void OnLoaded()
        {
            RaisePropertyChanged("UserName");
        }

        /// <summary>
        /// Setting this auto-property does not notify bindings, so every writer calls
        /// RaisePropertyChanged afterwards. UploadProgressValue works the same way.
        /// </summary>
        public string UploadProgressText { get; set; }

        public int UploadProgressValue { get; set; }

        /// <summary>
        /// Stops adding and uploading the remaining files and suppresses the delete prompt. The
        /// status queries, polling and summary that follow still run.
        /// </summary>
        public void CancelUpload()
        {
            _uploadInProgress = false;
            _uploadCancelled = true;
        }

        #endregion

        #region Other methods

        /// <summary>
        /// Determines if the specified drive has any log files with seam file contents on it.
        /// </summary>
        /// <param name="driveName"></param>
        /// <returns></returns>
        private bool HasLogFiles(string driveName)
        {
            // Only the first level of subfolders under NorvoRio is searched, and the method stops
            // at the first folder holding a .log file.
            var hasLogFiles = false;

            // Look for log files with seam data on drive
            var norvoRioFolder = driveName + "\\NorvoRio";
            // A drive without the NorvoRio folder counts as having no log files, so no exception
            // is raised here.
            if (Directory.Exists(norvoRioFolder))
            {
                var subFolders = Directory.EnumerateDirectories(norvoRioFolder).ToList();
                if (subFolders.Count > 0)
                {
                    // get the list of files
                    foreach (var subFolderFiles in subFolders.Select(folder => Directory.EnumerateFiles(folder ?? "", "*.log").ToList()))
                    {
                        if (subFolderFiles.Count > 0)
                        {
                            hasLogFiles = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                Log.Debug("No NorvoRio directory found on " + driveName);
            }

            return hasLogFiles;
        }

        /// <summary>
        /// Only a drive that passes the HasLogFiles check leads to the upload prompt, which uses
        /// the word "inserted".
        /// </summary>
        public async Task HandleThumbDriveInsertion(string driveName)
        {
            Log.Debug("Drive inserted: " + driveName);

            if (HasLogFiles(driveName))
            {
                await HandleLogFilesOnThumbDrive(driveName, true);
            }
            else
            {
                Log.Debug("No log files on " + driveName);
            }
        }

        /// <summary>
        /// Progress is split into fixed bands: 0–10 for scanning, 10–20 for the first status query,
        /// 20–80 for uploading and 80–100 for polling. Exceptions from any step, including the
        /// service calls, end in the catch at the bottom, which shows an error box.
        /// </summary>
        public async Task HandleRemovableDrive(string driveName)
        {
            try
            {
                Log.Debug("Handling log files on " + driveName);

                var filesToUpload = new List<string>();

                // Examine all subfolders of NorvoRio folder, each of which is a serial number, and upload files named *.log
                UploadProgressText = "Scanning for files";
                RaisePropertyChanged("UploadProgressText");

                // Throws if the NorvoRio folder is missing; the outer catch reports it to the
                // user.
                var subFolders = Directory.EnumerateDirectories(driveName + "\\NorvoRio").ToList();
                var folderCount = 1;
                foreach (var subFolderFiles in subFolders.Select(folder => Directory.EnumerateFiles(folder ?? "", "*.log").ToList()))
                {
                    // Add files to files to upload list
                    foreach (var file in subFolderFiles.Where(file => Running && _uploadInProgress))
                    {
                        Log.Debug("Adding file " + file);
                        filesToUpload.Add(file);
                    }

                    // The postfix increment counts folders from 1. With 4 folders the value goes
                    // 2, 5, 7, 10, since 2.5 and 7.5 are truncated.
                    UploadProgressValue = (int) (folderCount++*10.0/subFolders.Count);
                    RaisePropertyChanged("UploadProgressValue");
                }

                var fileSearchResultMap = new Dictionary<string, UploadStatus>();

                // Fetch the status of all files
                UploadProgressText = "Getting file status";
                RaisePropertyChanged("UploadProgressText");

                // Get file status for all files, committing 10% of the total progress to this task. 10% done so far.
                if (!await GetFileUploadStatus(filesToUpload, fileSearchResultMap, 10, 10))
                {
                    _uploadInProgress = false;
                    return;
                }

                var count = 1;
                foreach (var file in filesToUpload)
                {
                    // Iterate over the list of files to upload, committing 60% of the total progress to this task
                    // Progress already at 20, want 80 at end 
                    var filename = Path.GetFileName(file);
                    // The parent folder name is the serial number, e.g. E:\NorvoRio\12345\a.log
                    // gives 12345.
                    var serial = new DirectoryInfo(file ?? "").Parent.Name;
                    Log.Debug("Uploading " + serial + ":" + filename + ".");

                    UploadProgressText = "Uploading " + GetFilenameForUpload(file);
                    // With 3 files the value is 40, 60, 80. It is set before the cancellation
                    // check, so skipped files still advance the bar.
                    UploadProgressValue = (int) (count++*60.0/filesToUpload.Count) + 10 + 10; // Start at 20 as already commmitted 20% to first two tasks
                    RaisePropertyChanged("UploadProgressText");
                    RaisePropertyChanged("UploadProgressValue");

                    if (!Running || !_uploadInProgress)
                    {
                        continue;
                    }

                    // After a successful status pass, every listed file has an entry, so this
                    // lookup cannot miss.
                    switch (fileSearchResultMap[file])
                    {
                        case UploadStatus.FileNotFound:
                            // Only files the service reports as not found are uploaded. The local
                            // result then replaces the status, and GetFileUploadStatus never
                            // queries UploadedSuccessfully files again.
                            var fUploaded = await UploadToS3(file, UserName, serial);
                            Log.Info($"Upload result for {file}: {fUploaded}");
                            fileSearchResultMap[file] = fUploaded ? UploadStatus.UploadedSuccessfully : UploadStatus.UploadError;
                            break;
                        case UploadStatus.FoundInDatabase:
                            Log.Info("File " + file + " found in database");
                            break;
                        case UploadStatus.FoundInErrorFolder:
                            Log.Info("File " + file + " found in error folder");
                            break;
                        case UploadStatus.FoundInIncomingFolder:
                            Log.Info("File " + file + " found in incoming folder");
                            break;
                        case UploadStatus.UploadError:
                            Log.Info("Error uploading file " + file);
                            break;
                        default:
                            break;
                    }
                }

                var allUploaded = false;
                var statusChecks = 0;

                // Continually check the result for all files until they are all processed or after 20 checks, then give up
                UploadProgressText = "Checking upload status";
                RaisePropertyChanged("UploadProgressText");

                while (!allUploaded)
                {
                    // Blocks the current thread for half a second between polls instead of
                    // awaiting.
                    Task.Delay(500).Wait();
                    var percentAtStart = 80;
                    // The band starts at 80 and grows by 1 for each check. It is 80 at check 0, 85
                    // at check 5 and 100 at check 20. The integer share (100 - start)/20 is 1 at
                    // 80 and 0 from 81 on, so later passes move the bar only through the start
                    // value.
                    var fileStatusStart = (percentAtStart + (100 - percentAtStart)*statusChecks/20);
                    // A fatal status ends the upload; HandleFatalError then closes the program.
                    if (!await GetFileUploadStatus(filesToUpload, fileSearchResultMap, (100 - fileStatusStart)/20, fileStatusStart))
                    {
                        // The progress window is left open here; HandleFatalError closes it along
                        // with the application.
                        return;
                    }
                    // FileNotFound and FoundInIncomingFolder are not final, so either one keeps
                    // the loop polling.
                    allUploaded = fileSearchResultMap.All(kv =>
                        kv.Value == UploadStatus.FoundInDatabase
                        || kv.Value == UploadStatus.FoundInErrorFolder
                        || kv.Value == UploadStatus.UploadError
                        || kv.Value == UploadStatus.UploadedSuccessfully
                    );
                    // The count is compared before it is incremented. The loop therefore breaks on
                    // the pass with count 20, after at most 21 polls.
                    if (statusChecks++ >= 20)
                    {
                        break;
                    }
                }

                // We get here either after all files are accounted for or enough time has elapsed
                UploadProgressValue = 100;
                RaisePropertyChanged("UploadProgressValue");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _uploadProgressWindow.Close();
                    _uploadProgressWindow = null; 
                });

                // When the scan found no files, no summary or report is shown.
                if (fileSearchResultMap.Count > 0)
                {
                    // Files found in the error folder are not counted as successes here, though
                    // they are deleted below. For example, the statuses UploadedSuccessfully,
                    // FoundInErrorFolder and UploadError give "1 file(s) of 3".
                    var successes = fileSearchResultMap.Values.Count(result => result == UploadStatus.FoundInDatabase || result == UploadStatus.UploadedSuccessfully);

                    var mbResult = MessageBox.Show(
                        string.Format("{0} file(s) of {1} processed successfully.\nDo you want to view the upload report?",
                            successes, fileSearchResultMap.Count),
                        "Processing complete", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

                    if (mbResult == MessageBoxResult.Yes)
                    {
                        Application.Current.Dispatcher.Invoke( () => 
                        {
                            var dlg = new UploadReportDialog(fileSearchResultMap)
                            {
                                Owner = Application.Current.MainWindow
                            };

                            dlg.ShowDialog();
                        });
                    }
                }

                // Deletes only the files that the service holds; failed and unconfirmed ones stay.
                if (!_uploadCancelled && 
                    MessageBox.Show("Do you want to delete the seam files on " + driveName + "?", 
                    "Delete files", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) 
                    == MessageBoxResult.Yes)
                {
                    foreach (var file in fileSearchResultMap.Where(kv =>
                        kv.Value == UploadStatus.FoundInDatabase
                        || kv.Value == UploadStatus.FoundInErrorFolder
                        || kv.Value == UploadStatus.FoundInIncomingFolder
                        || kv.Value == UploadStatus.UploadedSuccessfully
                    ).Select(kv => kv.Key))
                    {
                        // Each deletion has its own try block, so one locked or missing file does
                        // not stop the others.
                        try
                        {
                            File.Delete(file);
                            Log.Info("File " + file + " deleted.");
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error attempting to delete " + file, ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches the exception thrown when the drive has no NorvoRio folder.
                var msg = "Error handling removable drive " + driveName + ": " + ex.Message;
                Log.Error(msg, ex);
                Application.Current.Dispatcher.Invoke(() => MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error));
            }
        }

        private static string InsertPrompt = "Please insert a removable drive containing NorvoRio seam files";

        public string UserPrompt { get; set; }

        /// <summary>
        /// Drives are handled one at a time, and each prompt and upload finishes before the next
        /// drive is checked. After that, a fatal error shuts the program down, and otherwise the
        /// insert prompt is shown.
        /// </summary>
        public async Task ScanForRemovableDrivesWithSeamFiles()
        {
            var allDrives = DriveInfo.GetDrives();

            var removableDrives = allDrives.Where(d => d.DriveType == DriveType.Removable).ToList();

            foreach (var drive in removableDrives)
            {
                if (HasLogFiles(drive.Name))
                    await HandleLogFilesOnThumbDrive(drive.Name, inserted: false);
            }

            HandleFatalError();
            UserPrompt = InsertPrompt;
            RaisePropertyChanged("UserPrompt");
        }

        private async Task HandleLogFilesOnThumbDrive(string driveName, bool inserted)
        {
            MessageBoxResult? messageBoxResult = null;
            var verb = inserted ? "inserted" : "detected";

            // Dispatcher.Invoke returns only after the message box is closed, so the value is
            // normally already set when the wait loop below starts.
            Application.Current.Dispatcher.Invoke(() => 
            {
                messageBoxResult =
                    MessageBox.Show(Application.Current.MainWindow, 
                        "A removable drive with seam files has been " + verb + ". Do you want to upload the files?",
                        "Removable drive " + driveName + " " + verb, MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No);
            });

            while (!messageBoxResult.HasValue)
            {
                Task.Delay(100).Wait();
            }

            if (messageBoxResult.Value == MessageBoxResult.Yes)
            {
                // Both flags are reset before the window opens, so a cancellation from an earlier
                // drive does not carry over.
                _uploadInProgress = true;
                _uploadCancelled = false;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The progress window receives this view model and is owned by the main
                    // window.
                    _uploadProgressWindow = new UploadProgressWindow(this)
                    {
                        Owner = Application.Current.MainWindow
                    };
                    _uploadProgressWindow.Show();
                });

                UserPrompt = "Handling files on " + driveName;
                RaisePropertyChanged("UserPrompt");
                await HandleRemovableDrive(driveName);
                // A fatal status during the upload shuts the application down here, before the
                // prompt is reset.
                HandleFatalError();
                UserPrompt = InsertPrompt;
                RaisePropertyChanged("UserPrompt");
            }

            HandleFatalError();
        }

        /// <summary>
        /// Closes the progress window and shuts down on the UI thread; it does nothing while
        /// _fatalError is false.
        /// </summary>
        private void HandleFatalError()
        {
            if (_fatalError)
            {
                Application.Current.Dispatcher.Invoke(() => { _uploadProgressWindow?.Close(); _uploadProgressWindow = null; Application.Current.Shutdown(); });
            }
        }

        /// <summary>
        /// Yank the serial number from a file path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static string GetSerialFromPath(string path)
        {
            // For E:\NorvoRio\12345\a.log this gives E:\NorvoRio\12345, whose Name is 12345. A
            // null directory, as for a root path, gives an empty serial.
            string directoryPath = Path.GetDirectoryName(path);

            if (directoryPath == null)
                Log.Warn("No serial number in " + path);

            return directoryPath == null ? string.Empty : new DirectoryInfo(directoryPath).Name;
        }

        public static string GetFilenameForUpload(string path)
        {
            // Example: E:\NorvoRio\12345\a.log gives "12345-a.log".
            return GetSerialFromPath(path) + "-" + Path.GetFileName(path);
        }

        /// <summary>
        /// Queries the service for each file not already confirmed as FoundInDatabase or
        /// UploadedSuccessfully, and stores each reply in the map. Progress is fileCount ×
        /// statusFetchPercent / total + startingProgressPercent for every file, including skipped
        /// ones. It returns false at the first fatal status and leaves later files unqueried.
        /// Exceptions from the web call are not caught here.
        /// </summary>
        private async Task<bool> GetFileUploadStatus(List<string> filesToUpload, Dictionary<string, UploadStatus> fileSearchResultMap, int statusFetchPercent, int startingProgressPercent)
        {
            // Iterate over the list of files to upload, determining their status
            var fileCount = 1;
            foreach (var file in filesToUpload)
            {
                if (!fileSearchResultMap.ContainsKey(file) || 
                    (fileSearchResultMap[file] != UploadStatus.FoundInDatabase 
                    && fileSearchResultMap[file] != UploadStatus.UploadedSuccessfully))
                {
                    var filenameWithSerial = GetFilenameForUpload(file);
                    // The service replies with a number that is cast straight to UploadStatus. The
                    // filename, serial and user name are URL-encoded, and DevelopmentSearchQuery
                    // is appended as it stands.
                    var result = (UploadStatus)await UrlUtils.GetDataFromUrl<long>(UrlInfo.GetSeamFileUploadUrl(Environment) + "?filename=" + WebUtility.UrlEncode(filenameWithSerial) + "&serial=" + WebUtility.UrlEncode(GetSerialFromPath(file)) + "&username=" + WebUtility.UrlEncode(UserName) + DataService.DevelopmentSearchQuery, null, true);
                    Log.Debug($"Search result for {file}: {result}");
                    fileSearchResultMap[file] = result;

                    // Reset for each queried file, so only the current reply decides whether the
                    // run stops.
                    _fatalError = false;
                    var message = string.Empty;
                    switch (result)
                    {
                        case UploadStatus.UserNotFound:
                            _fatalError = true;
                            message = "Invalid user name: " + UserName;
                            break;
                        case UploadStatus.JalnebexLicenseExpired:
                            _fatalError = true;
                            message = "Unlicensed user: " + UserName;
                            break;
                        case UploadStatus.SystemAdminDisallowed:
                            _fatalError = true;
                            message = "User " + UserName + " not allowed";
                            break;
                    }

                    if (_fatalError)
                    {
                        _uploadInProgress = false;
                        MessageBox.Show(message);
                        return false;
                    }
                }

                UploadProgressValue = (int)(fileCount++ * (double)statusFetchPercent / filesToUpload.Count) + startingProgressPercent;
                RaisePropertyChanged("UploadProgressValue");
            }

            return true;
        }

        /// <summary>
        /// Reads the whole file as text and PUTs it as text/plain with dest=incoming and upload=1.
        /// Any exception, including a read failure, is logged and returns false, which the caller
        /// records as UploadError.
        /// </summary>
        private static async Task<bool> UploadToS3(string filename, string username, string serial)
        {
            try
            {
                var text = File.ReadAllText(filename);
                var filenameWithSerial = GetFilenameForUpload(filename);
                var dest = WebUtility.UrlEncode("incoming");
                var suffix = Model.DataService.DevelopmentSearchQuery;

                return await UrlUtils.PutTextToUrl(UrlInfo.GetSeamFileUploadUrl(Environment) + "?username=" + WebUtility.UrlEncode(username) + "&serial=" + WebUtility.UrlEncode(serial) + "&dest=" + dest +
                                                   "&filename=" + WebUtility.UrlEncode(filenameWithSerial) + "&upload=1" + suffix, "text/plain", null, text);
            }
            catch (Exception ex)
            {
                Log.Error("Error attempting to upload " + filename + " to S3", ex);
                return false;
            }
        }

        /// <summary>
        /// Cleans up all the resources.
        /// </summary>
        public override void Cleanup()
        {
            // Adds nothing beyond the base class cleanup.
            base.Cleanup();
        }

        #endregion
    }
}
