using System;
using Xunit;
using Version = SeamUploader.Model.Version;

namespace SeamUploader.Tests
{
    public class VersionTests
    {
        [Theory]
        [InlineData("2.0.0.0")]
        [InlineData("1.1.0.0")]
        [InlineData("1.0.1.0")]
        [InlineData("1.0.0.1")]
        public void GreaterInAnyPartIsNewer(string online)
        {
            Assert.True(new Version(online) > new Version("1.0.0.0"));
            Assert.False(new Version("1.0.0.0") > new Version(online));
        }

        [Fact]
        public void EqualIsNotNewer()
        {
            Assert.False(new Version("1.2.3.4") > new Version(1, 2, 3, 4));
        }

        [Fact]
        public void NullIsUnequal()
        {
            Assert.False(new Version("1.2.3.4") == null);
            Assert.True(new Version("1.2.3.4") != null);
        }

        [Theory]
        [InlineData("1.2.3")]
        [InlineData("1.x.3.4")]
        public void MalformedVersionThrows(string version)
        {
            // Strings without four numeric parts, whether too short or not numbers, throw
            // ApplicationException.
            Assert.Throws<ApplicationException>(() => new Version(version));
        }
    }
}
