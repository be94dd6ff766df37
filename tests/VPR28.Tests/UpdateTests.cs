using System.IO;
using Xunit;
namespace Zenrofen.VPR.VPR28Extension.Tests
{
    // Runs against the update server stand-in, reached through http_proxy.
    public class UpdateTests
    {
        private readonly string _folder = Host.NewFolder();
        private string LogFile { get { return Path.Combine(_folder, "vpr.log"); } }

        private bool CheckForDataUpdate(VPRPhoneHome phoneHome, decimal version, int build)
        {
            return phoneHome.EndCheckForDataUpdate(Host.Await(phoneHome, phoneHome.BeginCheckForDataUpdate(version, build)));
        }

        [Fact]
        public void AnUpdateIsAvailableForANewerBuildOrVersion()
        {
            // The server offers version 2.8, build 7. Traced through the asserts: 2.8/6 is an
            // older build, so true; 2.7/9 is an older version, so true; 2.8/7 is the same, so
            // false; 2.9/1 is newer, so false.
            File.WriteAllText(Path.Combine(_folder, "db_version.txt"), "2.8b7\r\n");
            using (var server = Host.StartUpdateServer(_folder))
            using (var phoneHome = Host.Create(LogFile))
            {
                Host.ApplyKey(phoneHome, null, Path.Combine(_folder, "license.xml"));
                try
                {
                    Assert.True(CheckForDataUpdate(phoneHome, 2.8m, 6));
                    Assert.True(CheckForDataUpdate(phoneHome, 2.7m, 9));
                    Assert.False(CheckForDataUpdate(phoneHome, 2.8m, 7));
                    Assert.False(CheckForDataUpdate(phoneHome, 2.9m, 1));
                }
                finally
                {
                    // Killed even when an assert fails; otherwise the endless server would keep
                    // the shared port.
                    server.Kill();
                }
            }
        }

        [Fact]
        public void AnUnreachableServerMeansNoUpdate()
        {
            // No server is started, so nothing listens on the proxy port and the check is expected
            // to fail, log the error and return false.
            using (var phoneHome = Host.Create(LogFile))
            {
                Host.ApplyKey(phoneHome, null, Path.Combine(_folder, "license.xml"));
                Assert.False(CheckForDataUpdate(phoneHome, 2.8m, 6));
            }
            Assert.Contains("Could not check for data update.", File.ReadAllText(LogFile));
        }

        [Fact]
        public void TheDataUpdateIsRefusedWhenMaintenanceExpiredAndTheAttemptIsRecorded()
        {
            File.WriteAllText(Path.Combine(_folder, "renvitec.mde"), "new data");
            string dataFile = Path.Combine(_folder, "installed.mde");
            File.WriteAllText(dataFile, "old data");
            using (var server = Host.StartUpdateServer(_folder))
            using (var phoneHome = Host.Create(LogFile))
            {
                try
                {
                    // The key is given in lower case and without its middle dash; the attempts
                    // file expects it recorded as ABCDE-12345-FGHIJ.
                    Host.ApplyKey(phoneHome, "abcde-12345fghij", Path.Combine(_folder, "license.xml"));
                    // With no licence installed, maintenance counts as expired, so the download is
                    // refused and installed.mde keeps "old data".
                    Assert.Equal((int)DataUpdateStatus.Expired, phoneHome.EndDoDataUpdate(Host.Await(phoneHome, phoneHome.BeginDoDataUpdate(dataFile))));
                    phoneHome.RecordDataUpdateAttempt(true);
                }
                finally
                {
                    server.Kill();
                }
            }
            Assert.Equal("old data", File.ReadAllText(dataFile));
            Assert.Equal("ABCDE-12345-FGHIJ\tfalse\nABCDE-12345-FGHIJ\ttrue\n", File.ReadAllText(Path.Combine(_folder, "DataUpdateAttempts.txt")));
        }
    }
}
