using System.Configuration;

namespace JalnebexCommon.Model
{
    /// <summary>
    /// The cloud service's addresses, read from the appSettings "CloudServiceUrl.&lt;environment&gt;"
    /// and "InstallerHost.&lt;environment&gt;".
    /// </summary>
    public static class UrlInfo
    {
        public static string GetBaseInstallerUrl(AwsEnvType type)
        {
            // The enum's name completes the key, so Development reads "InstallerHost.Development";
            // a missing key gives null.
            return ConfigurationManager.AppSettings["InstallerHost." + type];
        }

        public static string GetSeamFileUploadUrl(AwsEnvType type)
        {
            return GetServiceUrl(type) + "seamfile";
        }

        public static string GetUserUrl(AwsEnvType type)
        {
            return GetServiceUrl(type) + "user";
        }

        public static string GetSettingUrl(AwsEnvType type)
        {
            return GetServiceUrl(type) + "setting";
        }

        private static string GetServiceUrl(AwsEnvType type)
        {
            // A missing key gives null, and null plus "seamfile" is just "seamfile", so no error
            // arises here.
            return ConfigurationManager.AppSettings["CloudServiceUrl." + type];
        }
    }
}
