/*
 * Checks how Configuration reads and rewrites its settings file under local application data. Each
 * test starts with the file removed, writes a file or none, reruns the static constructor, and
 * then checks LogToAws, ConfigFileExistsOnStartup and the file's lines.
 */
using System;
using System.IO;
using SeamUploader.Model;
using Xunit;

namespace SeamUploader.Tests
{
    public class ConfigurationTests
    {
        private readonly string _filename;

        public ConfigurationTests()
        {
            // Mono places local application data under XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "SeamUploader.Tests"));
            // Computed after the variable is set so that, where XDG_DATA_HOME applies, the path
            // falls under the temp folder.
            _filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvoRioSeamUploader", "SeamUploader.config");
            // Needed before the delete, which throws when the folder is missing but not when only
            // the file is absent.
            Directory.CreateDirectory(Path.GetDirectoryName(_filename));
            File.Delete(_filename);
        }

        // Runs Configuration's static constructor again, as at the program's start.
        private static void Load()
        {
            // A failure inside the static constructor comes back wrapped in a
            // TargetInvocationException.
            typeof(Configuration).TypeInitializer.Invoke(null, null);
        }

        [Fact]
        public void SavedValueIsReadBack()
        {
            File.WriteAllLines(_filename, new[] { "Seam Uploader Configuration", "LogToAws:False" });
            Load();
            Assert.False(Configuration.LogToAws);
            Assert.True(Configuration.ConfigFileExistsOnStartup);
            // The saved line is kept exactly as written.
            Assert.Equal("LogToAws:False", File.ReadAllLines(_filename)[1]);
        }

        [Fact]
        public void WithoutFileDefaultsHold()
        {
            Load();
            Assert.True(Configuration.LogToAws);
            Assert.False(Configuration.ConfigFileExistsOnStartup);
        }

        [Fact]
        public void FileWithOtherHeaderIsRewrittenWithDefaults()
        {
            File.WriteAllLines(_filename, new[] { "Old configuration", "LogToAws:False" });
            Load();
            Assert.True(Configuration.LogToAws);
            // The defaults are written back, with the expected header first and then
            // LogToAws:True.
            Assert.Equal(new[] { "Seam Uploader Configuration", "LogToAws:True" }, File.ReadAllLines(_filename));
        }
    }
}
