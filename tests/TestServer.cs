using System;
using System.Configuration;
using DownloadHelperServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElneRel.Tests
{
    /// <summary>
    /// The server stand-in started in-process on the port of BrasaliaServerUrl in the test
    /// project's config, serving a temp folder.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public static readonly Uri Address = new Uri(ConfigurationManager.AppSettings["BrasaliaServerUrl"]);

        public TempFolder Folder { get; } = new TempFolder();

        public Server Server { get; }

        public TestServer()
        {
            Server = new Server(Folder.Path, Address.Port);
            Server.Start();
        }

        public void Dispose()
        {
            Server.Dispose();
            Folder.Dispose();
        }
    }
}
