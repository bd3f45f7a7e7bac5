/*
 * Checks DataService's user and setting calls against the service run by the shared CloudService
 * fixture.
 */
using System.Net;
using System.Threading.Tasks;
using JalnebexCommon.Model;
using SeamUploader.Model;
using Xunit;

namespace SeamUploader.Tests
{
    [Collection("CloudService")]
    public class DataServiceTests
    {
        [Theory]
        [InlineData("jsmith", false, 1u)]
        [InlineData("mjones", true, 2u)]
        public async Task PrivacyPolicyStatusAndUserTypeComeFromTheUsersRecord(string userName, bool mustAccept, uint userType)
        {
            var dataService = new DataService();
            // The call returns the negation of the record's PrivacyPolicyAccepted, so false for
            // jsmith means the record says accepted.
            Assert.Equal(mustAccept, await dataService.GetUserPrivacyPolicyAcceptedStatus(userName));
            // UserType is set by the previous call, so it must run first.
            Assert.Equal((UserType)userType, dataService.UserType);
        }

        [Fact]
        public async Task UnknownUserThrows()
        {
            // An unknown user draws a 404, which surfaces as a WebException.
            await Assert.ThrowsAsync<WebException>(() => new DataService().GetUserPrivacyPolicyAcceptedStatus("nobody"));
        }

        [Fact]
        public async Task SettingComesFromTheService()
        {
            Assert.Equal("support@norvorio.example", await new DataService().GetNorvorioSetting("SupportEmail"));
        }
    }
}
