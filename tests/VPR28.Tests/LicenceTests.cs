using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
namespace Zenrofen.VPR.VPR28Extension.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder and log.
        /// </summary>
        private readonly string _folder = Host.NewFolder();
        private string LogFile { get { return Path.Combine(_folder, "vpr.log"); } }
        /// <summary>
        /// Rereads the whole log on each access; the tests read it only after the using blocks have
        /// disposed their instances.
        /// </summary>
        private string Logged { get { return File.ReadAllText(LogFile); } }

        [Fact]
        public void ApplyingAKeyEndsDisabledWithTheRefusingLicenceLibrary()
        {
            using (var phoneHome = Host.Create(LogFile))
                Assert.Equal((int)LicenseStatus.Disabled, Host.ApplyKey(phoneHome, "", Path.Combine(_folder, "license.xml")));
            Assert.Contains("empty or null license key", Logged);
            // "non-empty or null license key" would also contain the expected text, so this rules
            // out matching that message by accident.
            Assert.DoesNotContain("non-empty", Logged);

            using (var phoneHome = Host.Create(LogFile))
                Assert.Equal((int)LicenseStatus.Disabled, Host.ApplyKey(phoneHome, "abcde12345", Path.Combine(_folder, "license.xml")));
            Assert.Contains("doesn't think the provided license key is valid", Logged);
        }

        [Fact]
        public void VerifyingTheInstalledLicenceFileEndsDisabled()
        {
            string licenseFile = Path.Combine(_folder, "license.xml");
            File.WriteAllText(licenseFile, "<License />");
            using (var phoneHome = Host.Create(LogFile))
                Assert.Equal((int)LicenseStatus.Disabled, phoneHome.EndVerifyLicense(Host.Await(phoneHome, phoneHome.BeginVerifyLicense(licenseFile))));
            Assert.Contains("Licensed = False", Logged);
        }

        [Fact]
        public void AnUnlicensedInstallationHasNoDemoDaysAndExpiredMaintenance()
        {
            using (var phoneHome = Host.Create(LogFile))
            {
                Host.ApplyKey(phoneHome, null, Path.Combine(_folder, "license.xml"));
                Assert.Equal(0, phoneHome.GetDemoNumberDaysLeft());
                Assert.True(phoneHome.IsMaintenanceExpired());
            }
            Assert.DoesNotContain("Could not retrieve the number of days", Logged);
        }

        [Fact]
        public void MethodsCalledBeforeTheLicenceWasVerifiedLogAndReturnTheirDefault()
        {
            using (var phoneHome = Host.Create(LogFile))
            {
                // No key is applied here, so each call is expected to log "You must verify the
                // license" and return its default: 0, false or Unknown.
                Assert.Equal(0, phoneHome.GetDemoNumberDaysLeft());
                Assert.False(phoneHome.EndCheckForDataUpdate(Host.Await(phoneHome, phoneHome.BeginCheckForDataUpdate(2.8m, 1))));
                Assert.Equal((int)DataUpdateStatus.Unknown, phoneHome.EndDoDataUpdate(Host.Await(phoneHome, phoneHome.BeginDoDataUpdate(Path.Combine(_folder, "renvitec.mde")))));
            }
            Assert.Contains("Could not retrieve the number of days left in the demo. Exception: You must verify the license", Logged);
            Assert.Contains("Exception thrown within CheckForDataUpdate: You must verify the license", Logged);
            Assert.Contains("Exception thrown within DoDataUpdate: You must verify the license", Logged);
        }

        [Fact]
        public void TheUpdateReminderIsKeptInTheRegistry()
        {
            using (var phoneHome = Host.Create(LogFile))
            {
                Host.ApplyKey(phoneHome, null, Path.Combine(_folder, "license.xml"));
                // A reminder 5 days ahead suppresses notification; one at -2 days lies in the
                // past, so notification is due again.
                phoneHome.NotifyMeOfUpdateAgainInDays(5);
                Assert.False(phoneHome.ShouldNotifyUserOfDataUpdate());
                phoneHome.NotifyMeOfUpdateAgainInDays(-2);
                Assert.True(phoneHome.ShouldNotifyUserOfDataUpdate());
            }
            Assert.DoesNotContain("Could not", Logged);
        }

        [Fact]
        public void LicenceTextFilesAreWrittenThroughTheCopyProgramAndReadBack()
        {
            using (var phoneHome = Host.Create(LogFile))
            {
                // The values are written with one instance and read back with a fresh one, so they
                // must come from the files in _folder. "Process exited" in the log shows the copy
                // ran as a separate process.
                phoneHome.SetLicenseKey("ABCDE-12345", _folder);
                phoneHome.SetLicenseRegistrant("Jane Doe", _folder);
                phoneHome.SetLicenseOrganization("Example Clinic", _folder);
            }
            using (var phoneHome = Host.Create(LogFile))
            {
                Assert.Equal("ABCDE-12345", phoneHome.GetLicenseKey(_folder));
                Assert.Equal("Jane Doe", phoneHome.GetLicenseRegistrant(_folder));
                Assert.Equal("Example Clinic", phoneHome.GetLicenseOrganization(_folder));
            }
            Assert.Contains("Process exited", Logged);
        }

        [Fact]
        public void TheCopyProgramAnswersWhetherTheCopyWorked()
        {
            using (var phoneHome = Host.Create(LogFile))
            {
                // These three destinations give the copy program's three codes: an existing folder
                // gives 0, a missing folder gives 1, and /proc exists but refuses the copy, which
                // gives 2.
                phoneHome.SetLicenseKey("ABCDE-12345", _folder);
                phoneHome.SetLicenseOrganization("Example Clinic", Path.Combine(_folder, "missing"));
                phoneHome.SetLicenseRegistrant("Jane Doe", "/proc");
            }
            Assert.Contains("Read status code returned from high elevation copy process: 0", Logged);
            Assert.Contains("Read status code returned from high elevation copy process: 1", Logged);
            Assert.Contains("Read status code returned from high elevation copy process: 2", Logged);
        }

        [Fact]
        public void TheCopyProgramsConnectionClosesWithItsStream()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Connects to a listener of the test's own; no server program takes part.
            Stream stream = IpcHelper.Connect(((IPEndPoint)listener.LocalEndpoint).Port);
            stream.Dispose();
            using (Socket accepted = listener.AcceptSocket())
            {
                accepted.ReceiveTimeout = 2000;
                // Receive returns 0 only on an orderly close by the peer; if the disposed stream
                // left the socket open, the 2 s timeout would throw instead.
                Assert.Equal(0, accepted.Receive(new byte[1]));
            }
            // Keeps the stream reachable until after the check, so the close must come from
            // Dispose and not from finalization.
            GC.KeepAlive(stream);
            listener.Stop();
        }

        [Fact]
        public void ALockNameBuiltAtRuntimeIsTheSameLock()
        {
            // new string builds a separate "xxx" instance at runtime, not the interned literal.
            // The other thread blocking (Join false after 300 ms) shows that the lock is keyed by
            // the name's value.
            using (LockHelper.Lock(new string('x', 3)))
            {
                var other = new Thread(() => { using (LockHelper.Lock(new string('x', 3))) { } });
                other.Start();
                Assert.False(other.Join(300));
            }
        }
    }
}
