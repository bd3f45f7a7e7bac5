using System;
using System.Configuration;
using System.Net;
using CloudService;
using Xunit;

namespace SeamUploader.Tests
{
    /// <summary>
    /// Runs the cloud service stand-in in the test's process, on the address in the tests' App.config.
    /// </summary>
    public class CloudServiceFixture : IDisposable
    {
        private readonly HttpListener _listener = StandIn.Start(ConfigurationManager.AppSettings["CloudServiceUrl.Production"]);

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    [CollectionDefinition("CloudService")]
    public class CloudServiceCollection : ICollectionFixture<CloudServiceFixture>
    {
    }
}
