using System;
using System.Threading.Tasks;
using JalnebexCommon.Model;
using JalnebexCommon.Utilities;

namespace SeamUploader.Model
{
    /// <summary>
    /// The signed-in user and the calls to the cloud service for the user's record and settings.
    /// </summary>
    public class DataService : IDataService
    {
        public static AwsEnvType Environment { get; set; } = AwsEnvType.Production;

        /// <summary>
        /// Appended to the status and upload queries; empty outside Development.
        /// </summary>
        public static string DevelopmentSearchQuery => Environment == AwsEnvType.Development ? "&development=1" : string.Empty;

        public string UserName { get; set; }

        public UserType UserType { get; private set; }

        /// <summary>
        /// True when the user still has to accept the current privacy policy.
        /// </summary>
        public async Task<bool> GetUserPrivacyPolicyAcceptedStatus(string userName)
        {
            var record = await UrlUtils.GetDataFromUrl<UserRecord>(UrlInfo.GetUserUrl(Environment) + "?username=" + Uri.EscapeDataString(userName), null, true);
            UserType = record.UserType;
            return !record.PrivacyPolicyAccepted;
        }

        public async Task<string> GetNorvorioSetting(string key)
        {
            return await UrlUtils.GetDataFromUrl<string>(UrlInfo.GetSettingUrl(Environment) + "?key=" + Uri.EscapeDataString(key), null, true);
        }

        private class UserRecord
        {
            public UserType UserType { get; set; }
            public bool PrivacyPolicyAccepted { get; set; }
        }
    }
}
