// STAND-IN for the commercial Desaware licence library and its licence server, which can't be had here.
// It holds only the members that VPRPhoneHome calls, and it ALWAYS REFUSES: no key passes, no licence
// or demo is installed, no licence verifies, and SaveLicense is never raised.
using System;
using System.Xml;
namespace Desaware.MachineLicense20
{
    public enum InstallationModes { MachineWide }
    // VPRPhoneHome treats a result of 99 or more as failed.
    public enum InstallErrorResults { Refused = 99 }
    public enum ValidationStatus { NotLicensed, DemoExpired, TimeExpired, TimeLimited }
    public enum SaveLicenseModes { DoSave }

    public class SaveLicenseEventArgs : EventArgs
    {
        public SaveLicenseModes SaveLicenseMode { get; set; }
        public bool DoNotOverwriteExistingLicense { get; set; }
        public XmlDocument XMLDoc { get; set; }
    }

    public class ClientLicense : IDisposable
    {
        public ClientLicense(string resourceName)
        {
            ApplicationName = resourceName;
        }
#pragma warning disable 67 // never raised: the stand-in saves no licence
        public event EventHandler<SaveLicenseEventArgs> SaveLicense;
#pragma warning restore 67
        public string ApplicationName { get; private set; }
        public int DemoExpiration { get; set; }
        public bool DemoRequireInternet { get; set; }
        public int ServerTimeout { get; set; }
        public bool Licensed { get { return false; } }
        public bool DeferredLicense { get { return false; } }
        public bool DemoVersion { get { return false; } }
        public int DemoDaysRemaining { get { return 0; } }

        public bool VerifyInstallationCode(string installationCode)
        {
            return false;
        }

        public InstallErrorResults InstallLicense(string installationCode, InstallationModes mode)
        {
            return InstallErrorResults.Refused;
        }

        public InstallErrorResults InstallDemo(InstallationModes mode)
        {
            return InstallErrorResults.Refused;
        }

        public ValidationStatus VerifyLicense(bool contactServer, XmlDocument licenseData)
        {
            return ValidationStatus.NotLicensed;
        }

        // Decodes nothing: with no licence server there is no server data.
        public string GetEncryptedServerData(string applicationName, byte[] key, string encryptedText)
        {
            return null;
        }

        public void Dispose()
        {
        }
    }
}
