using System;
using System.IO;
using Xunit;

namespace Ixledor.Tests
{
    /// <summary>
    /// Tests of the daemon's state share one collection; the product folder it writes
    /// (/usr/share/Ixledor) is removed afterwards when it was not there before.
    /// </summary>
    [CollectionDefinition("Daemon")]
    public class DaemonCollection : ICollectionFixture<DaemonCollection.ProductFolder>
    {
        private static bool published;

        /// <summary>
        /// Starts the service state and publishes the service object once per test run, as the
        /// service does at start (theme first, then ServerConfig.StartConfig()).
        /// </summary>
        internal static void Publish()
        {
            if (!published)
            {
                Ixledor.Branding.ThemeFactory.SetDefaultTheme(new IxledorTheme.Theme());
                ServerConfig.StartConfig();
                published = true;
            }
        }

        public sealed class ProductFolder : IDisposable
        {
            public const string Path = "/usr/share/Ixledor";
            private readonly bool existed = Directory.Exists(Path);

            public void Dispose()
            {
                if (!existed && Directory.Exists(Path))
                {
                    Directory.Delete(Path, true);
                }
            }
        }
    }
}
