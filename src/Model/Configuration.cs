/*
 * Holds the application settings as static state, which the static constructor loads once from a
 * text file in the user's local application data folder, with defaults taken from app.config. The
 * file's first line must equal ConfigHeader, and each later line is keyword:value, of which only
 * LogToAws is read. A file with any other first line, or one that fails while being read, is
 * replaced: the app.config defaults are loaded and saved back through Write. This class sets
 * ConfigFileExistsOnStartup to true only after an existing file with the right header has been
 * read through without error.
 */
using System;
using System.Configuration;
using System.IO;
using log4net;

namespace SeamUploader.Model
{
    public class Configuration
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Configuration));
        private static readonly string ConfigHeader = "Seam Uploader Configuration";
        public static bool ConfigFileExistsOnStartup { get; set; } = false;
        public static bool LogToAws { set; get; }

        /// <summary>
        /// Runs once, on the first use of any Configuration member. The rethrow at the end turns a
        /// failure here into a TypeInitializationException for that first caller.
        /// </summary>
        static Configuration()
        {
            try
            {
                Log.Info("Initializing configuration");

                // Read configuration from file in user profile or run default config if file doesn't exist
                string configFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvoRioSeamUploader");
                string filename = Path.Combine(configFolder, "SeamUploader.config");

                // With no file, only the app.config defaults are loaded. Nothing is written, so
                // the file still does not exist afterwards.
                if (!File.Exists(filename))
                {
                    ConfigFileExistsOnStartup = false;
                    LoadConfigFromSettings();
                }
                else
                {
                    try
                    {
                        // See if file is in old format and needs to be rewritten
                        using (var sr = new StreamReader(filename))
                        {
                            ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                            var fileHeader = sr.ReadLine();
                            if (fileHeader != ConfigHeader)
                            {
                                // Reload the default configuration and rewrite the file
                                Log.Warn("Old configuration file format. Reinitializing from defaults.");
                                // The defaults are written back only after the reader is closed,
                                // because Write opens the same file for writing. The early return
                                // leaves ConfigFileExistsOnStartup false.
                                LoadConfigFromSettings();
                                sr.Close();
                                Write();
                                return;
                            }

                            // Load the defaults from app.config so anything not in our settings file will get a default value.
                            LoadConfigFromSettings();

                            // Read config values from our settings file
                            while (sr.Peek() > -1)
                            {
                                var line = sr.ReadLine();
                                // A line without a colon gives -1 here, so the Substring call
                                // below throws. That lands in the catch further down, which loads
                                // the defaults and rewrites the file.
                                var separatorIndex = line.IndexOf(":", StringComparison.Ordinal);
                                var keyword = line.Substring(0, separatorIndex);
                                var value = line.Substring(separatorIndex + 1);

                                switch (keyword)
                                {
                                    case "LogToAws":
                                        {
                                            // Only the exact text "False" turns logging off. Any
                                            // other value, including "false" or an empty string,
                                            // gives true. Write produces "True" or "False", so
                                            // files written by this class parse back unchanged.
                                            LogToAws = (value != "False");
                                        }
                                        break;
                                }
                            }
                            ConfigFileExistsOnStartup = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error reading configuration file. Using default configuration values.", ex);
                        // The values are reloaded from app.config here because a partial read may
                        // already have set LogToAws from the file.
                        LoadConfigFromSettings();
                        Write();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error initializing configuration", e);
                throw;
            }
        }

        /// <summary>
        /// Rewrites the whole file, creating the folder if needed. The output is the header line
        /// followed by a line such as "LogToAws:True". StreamWriter replaces any earlier contents.
        /// </summary>
        public static void Write()
        {
            var configFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvoRioSeamUploader");
            if (!Directory.Exists(configFolder))
                Directory.CreateDirectory(configFolder);
            var filename = Path.Combine(configFolder, "SeamUploader.config");
            if (!File.Exists(filename))
            {
                using (File.CreateText(filename))
                {
                }
            }
            using (var sw = new StreamWriter(filename))
            {
                sw.WriteLine(ConfigHeader);
                sw.WriteLine("LogToAws:" + LogToAws);
            }
        }

        private static void LoadConfigFromSettings()
        {
            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // The app.config value must be an integer, where 0 means false and any other
                // number means true. A missing key or a non-numeric value throws, and the catch
                // below then sets LogToAws to true.
                LogToAws = int.Parse(config.AppSettings.Settings["LogToAws"].Value) != 0;
            }
            catch (Exception e)
            {
                Log.Error("Error initializing configuration from app settings. Reverting to defaults.", e);
                LogToAws = true;
            }
        }

    }
}
