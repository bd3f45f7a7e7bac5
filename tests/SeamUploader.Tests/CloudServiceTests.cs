/*
 * Tests the seam file status query, the upload and UrlUtils' HTTP error handling against the
 * service run by the CloudService collection fixture. The URLs use DataService.Environment, so
 * these tests rely on it staying Production, the address the fixture listens on, which also leaves
 * DevelopmentSearchQuery empty.
 */
using System.Net;
using System.Threading.Tasks;
using CloudService;
using JalnebexCommon.Model;
using JalnebexCommon.Utilities;
using SeamUploader.Model;
using Xunit;

namespace SeamUploader.Tests
{
    [Collection("CloudService")]
    public class CloudServiceTests
    {
        // The status query and the upload as MainViewModel makes them for NorvoRio\12345\<name>;
        // MainViewModel itself needs WPF, which does not load here.
        private static async Task<UploadStatus> GetStatus(string name, string userName)
        {
            // The status arrives as a bare JSON number, read as long and narrowed to the enum; for
            // example, a reply of 3 gives FoundInIncomingFolder.
            return (UploadStatus)(int)await UrlUtils.GetDataFromUrl<long>(UrlInfo.GetSeamFileUploadUrl(DataService.Environment) + "?filename=12345-" + name + "&serial=12345&username=" + userName + DataService.DevelopmentSearchQuery, null, true);
        }

        private static Task<bool> Upload(string name, string userName, string text)
        {
            return UrlUtils.PutTextToUrl(UrlInfo.GetSeamFileUploadUrl(DataService.Environment) + "?username=" + userName + "&serial=12345&dest=incoming&filename=12345-" + name + "&upload=1" + DataService.DevelopmentSearchQuery, "text/plain", null, text);
        }

        [Theory]
        [InlineData("nobody", UploadStatus.UserNotFound)]
        [InlineData("mjones", UploadStatus.JalnebexLicenseExpired)]
        public async Task RefusedUserGetsFatalStatus(string userName, UploadStatus expected)
        {
            // mjones is a known user that these tests never pass to MarkLicensed, so only the
            // licence check refuses it.
            Assert.Equal(expected, await GetStatus("refused.log", userName));
        }

        [Theory]
        [InlineData("seam.log", "seam data", UploadStatus.FoundInDatabase)]
        [InlineData("empty.log", "", UploadStatus.FoundInErrorFolder)]
        public async Task UploadedFileIsProcessed(string name, string text, UploadStatus processed)
        {
            // Licences are held per process, so the test marks its user first; marking again is
            // harmless because the set ignores duplicates.
            StandIn.MarkLicensed("jsmith");
            // File statuses persist for the whole process, so this holds only if no earlier test
            // uploaded the same name.
            Assert.Equal(UploadStatus.FileNotFound, await GetStatus(name, "jsmith"));
            Assert.True(await Upload(name, "jsmith", text));
            Assert.Equal(UploadStatus.FoundInIncomingFolder, await GetStatus(name, "jsmith"));
            // Order matters: the first query after the upload still reports the incoming folder
            // and moves the file on, and only this second query sees the result.
            Assert.Equal(processed, await GetStatus(name, "jsmith"));
        }

        [Fact]
        public async Task HttpErrorThrowsOnGetAndFailsPut()
        {
            // An unknown key draws a 404, which GetDataFromUrl lets through as a WebException.
            await Assert.ThrowsAsync<WebException>(() => UrlUtils.GetDataFromUrl<string>(UrlInfo.GetSettingUrl(DataService.Environment) + "?key=NoSuchSetting", null, true));
            // nobody is unknown, so the PUT gets a 403, and PutTextToUrl returns false instead of
            // throwing.
            Assert.False(await Upload("seam.log", "nobody", "seam data"));
        }
    }
}
