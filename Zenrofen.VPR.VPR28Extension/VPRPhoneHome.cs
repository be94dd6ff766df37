/*
 * Exposes licensing and database-update operations to COM and VBScript callers around a
 * ClientLicense object. Long operations follow a Begin/poll/End pattern. Each Begin call takes a
 * handle and runs its work on a thread-pool delegate, then stores the result or the exception
 * under that handle in synchronized tables, which IsAsyncCallComplete and the End calls read. The
 * license must be verified first, because that sets the status the update and reminder methods
 * check. Writes to protected locations go through a separately launched helper process reached
 * over a loopback socket, and steps are appended to an optional log file.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Desaware.MachineLicense20;
using Microsoft.Win32;
// If any change to the "wrapper" code is necessary, we can add a
// new function, rather than changing old function signatures
// or changing old function implementations.
namespace Zenrofen.VPR.VPR28Extension
{
    /// <summary>
    /// The integer values are what the End methods hand to script callers, so renumbering them
    /// changes what VBScript sees.
    /// </summary>
    public enum LicenseStatus  {Activated = 0, Deferred = 1, Demo = 2, Disabled = 3, DemoExpired = 4, Unknown = 5}
    /// <summary>
    /// Returned as integers by EndDoDataUpdate. Unknown is also the fallback when the worker threw
    /// or has not finished.
    /// </summary>
    public enum DataUpdateStatus {Successful = 0, DownloadFailed = 1, CopyFailed = 2, Expired = 3, Unknown=4}
    [ComVisible(true)]
    [Guid("62A6785F-2E1F-4cef-9096-1C3B0A3143FD")]
    [ProgId("VPRPhoneHome.VPRPhoneHome")]
    public class VPRPhoneHome : IDisposable
    {
        // constants
        private const string HighElevationAppName = @"VPR28HighElevationCopy.exe";
        private const string VprDataUpdateFileUrl = @"http://www.updates.example/automatic_update/renvitec.mde";
        private const string VprDataUpdateVersionUrl = @"http://www.updates.example/automatic_update/db_version.txt";
        private const string VprDataUpdateServiceUrl = @"http://www.updates.example/administration/DataUpdateHandler.ashx";
        private const string VprKeyName = @"SOFTWARE\RENVITEC\VPR";
        private const string LicenseKeyFile = @"LicenseKey.txt";
        private const string LicenseRegistrantFile = @"LicenseRegistrant.txt";
        private const string LicenseOrganizationFile = @"LicenseOrganization.txt";
        private const string RemindMeOnOrAfterKeyName = @"RemindMeOnOrAfter";
        private const string DesawareActivationResourceName = @"VPR";
        private const InstallationModes LicenseInstallationMode = InstallationModes.MachineWide;
        private const int DemoExpirationDays = 15;

        // private fields
        private ClientLicense _clientLicense;
        /// <summary>
        /// Stays Unknown until a VerifyLicense pass runs, and EnsureLicenseWasVerified refuses to
        /// proceed while it does.
        /// </summary>
        private LicenseStatus _licenseStatus;
        /// <summary>
        /// Filled only by the SaveLicense handler from a ServerData element; the maintenance
        /// expiration date is derived from it.
        /// </summary>
        private string _encryptedServerDataText;
        private string _licenseKey;
        private string _permanentLicenseFilePath;
        /// <summary>
        /// The helper process and its socket stream are created lazily by
        /// StartHighElevationCopyProcess and reused for each elevated copy until Dispose.
        /// </summary>
        private Process _highElevationCopyProcess;
        private Stream _highElevationCopyProcessIpcStream;
        private string _licenseOrganization;
        private string _licenseRegistrant;
        /// <summary>
        /// Cached after the first successful parse; stays null while no date can be read.
        /// </summary>
        private DateTime? _maintenanceExpirationDate;
        /// <summary>
        /// Results, IAsyncResult objects and exceptions are keyed by the same handle. Each table is
        /// synchronized because worker threads add entries while the caller's thread reads them.
        /// </summary>
        private Hashtable _asyncResults;
        private Hashtable _asyncCalls;
        private Hashtable _asyncExceptions;
        private int _nextAsynchronousHandle;
        private string _logFileName;
        /// <summary>
        /// A string literal is interned, so every VPRPhoneHome instance in the process locks the
        /// same monitor through LockHelper.
        /// </summary>
        private string _lock = "vpr phone home lock";
        public VPRPhoneHome()
        {
            _clientLicense = new ClientLicense(DesawareActivationResourceName);
            _asyncResults = Hashtable.Synchronized(new Hashtable());
            _asyncCalls = Hashtable.Synchronized(new Hashtable());
            _asyncExceptions = Hashtable.Synchronized(new Hashtable());
            _nextAsynchronousHandle = 0;
            _logFileName = null;
            _licenseStatus = LicenseStatus.Unknown;
            _encryptedServerDataText = null;
            _licenseKey = null;
            _permanentLicenseFilePath = null;
            _highElevationCopyProcess = null;
            _highElevationCopyProcessIpcStream = null;
            _clientLicense.DemoExpiration = DemoExpirationDays;
            // Routes license saves through SaveLicense, which writes the file via the elevated
            // helper; Dispose removes this handler.
            _clientLicense.SaveLicense += SaveLicense;
            _clientLicense.DemoRequireInternet = false;
            _clientLicense.ServerTimeout = 30000;
        }

        #region publicly VBScript visible methods
        // vbScript Usage:
        //    Dim vprPhoneHome
        //    Dim handle
        //    Set vprPhoneHome = CreateObject("VPRPhoneHome.VPRPhoneHome")
        //    handle = vprPhoneHome.BeginCheckForDataUpdate(decimal existingVersionNumber, int existingBuildNumber)
        //    While vprPhoneHome.IsAsyncCallComplete(handle) = False
        //        WScript.Sleep(333)
        //    Wend
        //    If vprPhoneHome.EndCheckForDataUpdate(handle) = True Then
        //      WScript.Echo("Yes, update is available.")
        //    Else
        //      WScript.Echo("No, update is not available.")
        //    End If
        /// <summary>
        /// Checks for data updates.
        /// </summary>
        /// <param name="existingVersionNumber">Current version number of the database (first portion of the db_version.txt file).</param>
        /// <param name="existingBuildNumber">Current build number of the database (second portion of the db_version.txt file).</param>
        /// <returns>Asynchronous handle to pass to <see cref="EndCheckForDataUpdate"/> later on.</returns>
        public int BeginCheckForDataUpdate(decimal existingVersionNumber, int existingBuildNumber)
        {
            // The handle is taken synchronously so the caller can poll with it as soon as this
            // returns.
            int asyncHandle = GetNewAsynchronousHandle();
            var worker = new WorkItem(() =>
            {
                try
                {
                    // A throw here lands in _asyncExceptions, so starting this before license
                    // verification makes EndCheckForDataUpdate log the error and return false.
                    EnsureLicenseWasVerified();
                    var checkForDataUpdateResult = CheckForDataUpdate(existingVersionNumber, existingBuildNumber);
                    _asyncResults.Add(asyncHandle, checkForDataUpdateResult);
                }
                catch (Exception exception)
                {
                    _asyncExceptions.Add(asyncHandle, exception);
                }
            });
            // BeginInvoke runs the delegate on a thread-pool thread, and the stored IAsyncResult
            // is what IsAsyncCallComplete polls. The result entry is added inside the delegate, so
            // it exists by the time IsCompleted turns true.
            _asyncCalls.Add(asyncHandle, worker.BeginInvoke(MarkAsyncCallComplete, null));
            return asyncHandle;
        }

        public bool EndCheckForDataUpdate(int asyncHandle)
        {
            // Called before completion, neither table holds the handle, so this returns false just
            // as after a failure; poll IsAsyncCallComplete first.
            if (_asyncResults.ContainsKey(asyncHandle))
            {
                return (bool)_asyncResults[asyncHandle];
            }
            else
            {
                if (_asyncExceptions.ContainsKey(asyncHandle))
                    Log("Exception thrown within CheckForDataUpdate: " + ((Exception)_asyncExceptions[asyncHandle]).Message + "\r\n" + ((Exception)_asyncExceptions[asyncHandle]).StackTrace);
                return false;
            }
        }

        // vbScript usage:
        //  Dim vprPhoneHome
        //  Dim handle
        //  Set vprPhoneHome = CreateObject("VPRPhoneHome.VPRPhoneHome")
        //  If vprPhoneHome.ShouldNotifyUserOfDataUpdate() = True Then
        //      WScript.Echo("Yes")
        //  Else
        //      WScript.Echo("No")
        //  End If
        public bool ShouldNotifyUserOfDataUpdate()
        {
            try
            {
                EnsureLicenseWasVerified();
                object remindMeDate;
                // CreateSubKey opens the key or creates it, so a missing key does not throw here;
                // a missing value simply reads as null.
                using (RegistryKey vprKey = Registry.CurrentUser.CreateSubKey(VprKeyName))
                {
                    remindMeDate = vprKey.GetValue(RemindMeOnOrAfterKeyName);
                }
                DateTime remindMeDateParsed;
                // A missing value leaves remindMeDate null, so ToString throws and the catch
                // returns true: a reminder that was never set always notifies.
                if (DateTime.TryParse(remindMeDate.ToString(), out remindMeDateParsed))
                {
                    // The stored value has no time part and parses as midnight. Days counts whole
                    // days, so 30 hours past that midnight gives 1 and returns true, while 20
                    // hours gives 0 and returns false.
                    TimeSpan difference = DateTime.Now.ToUniversalTime() - remindMeDateParsed;
                    return difference.Days > 0;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                Log("Could not query the registry for the remind-me-later key. Exception: " + exception.Message);
                return true;
            }
        }

        // vbScript Usage:
        //  Dim vprPhoneHome
        //  Dim handle
        //  Set vprPhoneHome = CreateObject("VPRPhoneHome.VPRPhoneHome")
        //  call vprPhoneHome.NotifyMeOfUpdateAgainInDays(5)
        public void NotifyMeOfUpdateAgainInDays(int numberOfDays)
        {
            try
            {
                EnsureLicenseWasVerified();
                using (RegistryKey vprKey = Registry.CurrentUser.CreateSubKey(VprKeyName))
                {
                    // Stored as a culture-formatted short date that ShouldNotifyUserOfDataUpdate
                    // parses back. The time of day is dropped, so the reminder resumes on a day
                    // boundary.
                    vprKey.SetValue(RemindMeOnOrAfterKeyName, DateTime.Now.ToUniversalTime().AddDays(numberOfDays).ToShortDateString());
                }
            }
            catch (Exception exception)
            {
                Log("Could not store the remind-me-later key in the registry. Exception: " + exception.Message);
            }
        }

        // vbScript Usage:
        //    Dim vprPhoneHome
        //    Dim handle
        //    Set vprPhoneHome = CreateObject("VPRPhoneHome.VPRPhoneHome")
        //    handle = vprPhoneHome.BeginApplyVerifyLicenseKey(vprPhoneHome.GetLicenseKey(vprPath), vprPhoneHome.GetPermanentLicenseFilePath())
        //    WHILE vprPhoneHome.IsAsyncCallComplete(handle) = False
        //        WScript.Sleep(333)
        //    WEND
        //    WScript.Echo("License status is: " & vprPhoneHome.EndApplyVerifyLicenseKey(handle))
        // For reference, return codes of the License Status:
        //        0 = Activated
        //        1 = Deferred
        //        2 = Demo
        //        3 = Disabled
        //        4 = Demo has expired
        //        5 = Unknown
        public int BeginApplyVerifyLicenseKey(string licenseKey, string licenseFile)
        {
            int asyncHandle = GetNewAsynchronousHandle();
            var worker = new WorkItem(() =>
            {
                try
                {
                    // No license check precedes this call because ApplyVerifyLicenseKey is what
                    // sets the license status.
                    var results = ApplyVerifyLicenseKey(licenseKey, licenseFile);
                    _asyncResults.Add(asyncHandle, results);
                }
                catch (Exception exception)
                {
                    _asyncExceptions.Add(asyncHandle, exception);
                }
            });
            _asyncCalls.Add(asyncHandle, worker.BeginInvoke(MarkAsyncCallComplete, null));
            return asyncHandle;
        }

        public int EndApplyVerifyLicenseKey(int asyncHandle)
        {
            if (_asyncResults.ContainsKey(asyncHandle))
            {
                // The stored value is the boxed LicenseStatus integer returned by
                // ApplyVerifyLicenseKey.
                return (int)_asyncResults[asyncHandle];
            }
            else
            {
                if (_asyncExceptions.ContainsKey(asyncHandle))
                    Log("Exception thrown within ApplyVerifyLicenseKey: " + ((Exception)_asyncExceptions[asyncHandle]).Message + "\r\n" + ((Exception)_asyncExceptions[asyncHandle]).StackTrace);
                // Unknown covers both a worker that threw and a call that is still running.
                return (int)LicenseStatus.Unknown;
            }
        }

        // vbScript Usage:
        //    Dim vprPhoneHome
        //    Dim handle
        //    Set vprPhoneHome = CreateObject("VPRPhoneHome.VPRPhoneHome")
        //    handle = vprPhoneHome.BeginVerifyLicense(vprPhoneHome.GetPermanentLicenseFilePath())
        //    WHILE vprPhoneHome.IsAsyncCallComplete(handle) = False
        //        WScript.Sleep(333)
        //    WEND
        //    WScript.Echo("License status is: " & vprPhoneHome.EndVerifyLicense(handle))
        // For reference, return codes of the License Status:
        //        0 = Activated
        //        1 = Deferred
        //        2 = Demo
        //        3 = Disabled
        //        4 = Demo has expired
        //        5 = Unknown
        //    EndVerifyLicense(...) can return 5 (unknown) if there was an exception that happened within
        //    the VerifyLicense called from BeginVerifyLicense(...).  Make sure to check error log after
        //    VBScript ends.
        public int BeginVerifyLicense(string licenseFile)
        {
            int asyncHandle = GetNewAsynchronousHandle();
            var worker = new WorkItem(() =>
            {
                try
                {
                    var results = VerifyLicense(licenseFile);
                    _asyncResults.Add(asyncHandle, results);
                }
                catch (Exception exception)
                {
                    _asyncExceptions.Add(asyncHandle, exception);
                }
            });
            _asyncCalls.Add(asyncHandle, worker.BeginInvoke(MarkAsyncCallComplete, null));
            return asyncHandle;
        }

        public int EndVerifyLicense(int asyncHandle)
        {
            if (_asyncResults.ContainsKey(asyncHandle))
            {
                return (int)_asyncResults[asyncHandle];
            }
            else
            {
                if (_asyncExceptions.ContainsKey(asyncHandle))
                {
                    Exception e = (Exception)_asyncExceptions[asyncHandle];
                    // Unlike the other End methods, this logs the whole inner-exception chain
                    // through the Exception overload of Log.
                    Log(e);
                }
                return (int)LicenseStatus.Unknown;
            }
        }

        // vbScript Usage:
        //    Dim vprPhoneHome
        //    Dim handle
        //    Dim dataUpdateResult
        //    Set vprPhoneHome = CreateObject("VPRPhoneHome.VPRPhoneHome")
        //    handle = vprPhoneHome.BeginDoDataUpdate(vprDataFile)
        //    While vprPhoneHome.IsAsyncCallComplete(handle) = False
        //        WScript.Echo("Downloading data update...")
        //        WScript.Sleep(333)
        //    Wend
        //    dataUpdateResult = vprPhoneHome.EndDoDataUpdate(handle)
        //    For VBScript consumption, these are the possible return codes from see <see cref="EndDoDataUpdate"/>:
        //    Status.Successful                = 0
        //    Status.DownloadFailed            = 1
        //    Status.CopyFailed                = 2
        //    Status.Expired                   = 3
        //    Status.Unknown                   = 4
        // As you can see, this function doesn't really "do" anything. It starts an asynchronous
        // call which actually does the data update.
        public int BeginDoDataUpdate(string vprDataFileLocation)
        {
            int asyncHandle = GetNewAsynchronousHandle();
            var worker = new WorkItem(() =>
            {
                try
                {
                    // DoDataUpdate reads the license status again through IsMaintenanceExpired, so
                    // verification must already have run.
                    EnsureLicenseWasVerified();
                    var results = DoDataUpdate(vprDataFileLocation);
                    _asyncResults.Add(asyncHandle, results);
                }
                catch (Exception exception)
                {
                    _asyncExceptions.Add(asyncHandle, exception);
                }
            });
            _asyncCalls.Add(asyncHandle, worker.BeginInvoke(MarkAsyncCallComplete, null));
            return asyncHandle;
        }

        public int EndDoDataUpdate(int asyncHandle)
        {
            if (_asyncResults.ContainsKey(asyncHandle))
            {
                return (int)_asyncResults[asyncHandle];
            }
            else
            {
                if (_asyncExceptions.ContainsKey(asyncHandle))
                    Log("Exception thrown within DoDataUpdate: " + ((Exception)_asyncExceptions[asyncHandle]).Message + "\r\n" + ((Exception)_asyncExceptions[asyncHandle]).StackTrace);
                return (int)DataUpdateStatus.Unknown;
            }
        }

        // vBScript Usage:
        //  Dim vprPhoneHome
        //  Set vprPhoneHome = CreateObject("VPRPhoneHome.VPRPhoneHome")
        //  WScript.Echo("Days left in demo: " & vprPhoneHome.GetDemoNumberDaysLeft())
        public int GetDemoNumberDaysLeft()
        {
            try
            {
                EnsureLicenseWasVerified();
                // On an unverified instance the check throws and the catch returns 0.
                return _clientLicense.DemoDaysRemaining;
            }
            catch (Exception exception)
            {
                Log("Could not retrieve the number of days left in the demo. Exception: " + exception.Message);
                return 0;
            }
        }

        // vbScript Usage:
        //  Function GetLicenseKey(ByRef vprPath)
        //    GetLicenseKey = vprPhoneHome.GetLicenseKey(vprPath)
        //  End Function
        public string GetLicenseKey(string vprPath)
        {
            // The first non-empty value read or set is cached, so later calls ignore vprPath and
            // do not reread the file.
            if (string.IsNullOrEmpty(_licenseKey))
            {
                try
                {
                    // A missing file throws here, which is logged, and the cached value (possibly
                    // null) is returned.
                    using (var licenseKeyFileReader = new StreamReader(Path.Combine(vprPath, LicenseKeyFile)))
                    {
                        // Only the first line is used. An empty file makes ReadLine return null,
                        // Trim then throws, and the method logs and returns whatever was cached.
                        _licenseKey = licenseKeyFileReader.ReadLine().Trim();
                    }
                }
                catch (Exception exception)
                {
                    Log(exception);
                }
            }
            return _licenseKey;
        }

        // vbScript Usage:
        //  Function GetLicenseRegistrant(ByRef vprPath)
        //    GetLicenseRegistrant = vprPhoneHome.GetLicenseRegistrant(vprPath)
        //  End Function
        public string GetLicenseRegistrant(string vprPath)
        {
            if (string.IsNullOrEmpty(_licenseRegistrant))
            {
                try
                {
                    using (var licenseRegistrantFileReader = new StreamReader(Path.Combine(vprPath, LicenseRegistrantFile)))
                    {
                        _licenseRegistrant = licenseRegistrantFileReader.ReadLine().Trim();
                    }
                }
                catch (Exception exception)
                {
                    Log(exception);
                }
            }
            return _licenseRegistrant;
        }

        // vbScript Usage:
        //  Function GetLicenseOrganization(ByRef vprPath)
        //    GetLicenseOrganization = vprPhoneHome.GetLicenseOrganization(vprPath)
        //  End Function
        public string GetLicenseOrganization(string vprPath)
        {
            if (string.IsNullOrEmpty(_licenseOrganization))
            {
                try
                {
                    using (var licenseOrganizationFileReader = new StreamReader(Path.Combine(vprPath, LicenseOrganizationFile)))
                    {
                        _licenseOrganization = licenseOrganizationFileReader.ReadLine().Trim();
                    }
                }
                catch (Exception exception)
                {
                    Log(exception);
                }
            }
            return _licenseOrganization;
        }

        // vbScript Usage:
        //  Function SetLicenseKey(ByRef licenseKey, ByRef vprPath)
        //    vprPhoneHome.SetLicenseKey licenseKey, vprPath
        //  End Function
        public void SetLicenseKey(string licenseKey, string vprPath)
        {
            // The cache is updated before the file write, so GetLicenseKey returns the new key
            // even if the elevated copy fails.
            _licenseKey = licenseKey;
            try
            {
                // Written to a temp file first because the destination may need elevation. The
                // helper process copies it into place, and then the temp file is removed.
                var myTemporaryFile = Path.GetTempFileName();
                using (var myLicenseKeyFileWriter = new StreamWriter(myTemporaryFile))
                {
                    myLicenseKeyFileWriter.WriteLine(licenseKey);
                }
                CopyWithElevation(myTemporaryFile, Path.Combine(vprPath, LicenseKeyFile));
                File.Delete(myTemporaryFile);
            }
            catch (Exception exception)
            {
                Log(exception);
            }
        }

        // vbScript Usage:
        //  Function SetLicenseRegistrant(ByRef registrant, ByRef vprPath)
        //    vprPhoneHome.SetLicenseRegistrant registrant, vprPath
        //  End Function
        public void SetLicenseRegistrant(string registrant, string vprPath)
        {
            _licenseRegistrant = registrant;
            try
            {
                var myTemporaryFile = Path.GetTempFileName();
                using (var myLicenseRegistrantFileWriter = new StreamWriter(myTemporaryFile))
                {
                    myLicenseRegistrantFileWriter.WriteLine(registrant);
                }
                CopyWithElevation(myTemporaryFile, Path.Combine(vprPath, LicenseRegistrantFile));
                File.Delete(myTemporaryFile);
            }
            catch (Exception exception)
            {
                Log(exception);
            }
        }

        // vbScript Usage:
        //  Function SetLicenseOrganization(ByRef organization, ByRef vprPath)
        //    vprPhoneHome.SetLicenseOrganization organization, vprPath
        //  End Function
        public void SetLicenseOrganization(string organization, string vprPath)
        {
            _licenseOrganization = organization;
            try
            {
                var myTemporaryFile = Path.GetTempFileName();
                using (var myLicenseOrganizationFileWriter = new StreamWriter(myTemporaryFile))
                {
                    myLicenseOrganizationFileWriter.WriteLine(organization);
                }
                CopyWithElevation(myTemporaryFile, Path.Combine(vprPath, LicenseOrganizationFile));
                File.Delete(myTemporaryFile);
            }
            catch (Exception exception)
            {
                Log(exception);
            }
        }

        public bool IsAsyncCallComplete(int asyncHandle)
        {
            try
            {
                // Hashtable returns null for an unknown handle, so the dereference throws and the
                // catch reports true. A polling loop given a bad handle therefore ends instead of
                // spinning.
                var asyncResult = (IAsyncResult)_asyncCalls[asyncHandle];
                return asyncResult.IsCompleted;
            }
            catch (Exception exception)
            {
                Log("Could not determine whether async call corresponding to handle " + asyncHandle + " is complete. Exception: " + exception.Message);
                return true;
            }
        }

        public void SetLogFilePath(string logFilePath)
        {
            // Null or empty turns logging off; otherwise the path is used as given on each Log
            // call.
            _logFileName = logFilePath;
        }

        public bool IsMaintenanceExpired()
        {
            try
            {
                // Called here so the cached date gets filled once server data has been seen.
                var maintenanceExpirationDate = GetMaintenanceExpirationDate();
                // Deferred and Demo never count as expired. Activated is expired when no date is
                // known or now is at or past the date. Every other status, including Disabled and
                // DemoExpired, counts as expired.
                return
                    _licenseStatus != LicenseStatus.Deferred &&
                    _licenseStatus != LicenseStatus.Demo &&
                    (_licenseStatus != LicenseStatus.Activated || !maintenanceExpirationDate.HasValue || DateTime.Now.ToUniversalTime() >=
                      maintenanceExpirationDate.Value);
            }
            catch (Exception exception)
            {
                Log(exception);
                return false;
            }
        }
        #endregion
        #region needs to be some way to call "Dispose" in vbScript
        public void Dispose()
        {
            // Stopping the helper sends it the close message and waits for it to exit before the
            // license object is released.
            StopHighElevationCopyProcess();
            if (_clientLicense != null)
            {
                // Unhook before disposing so the license object keeps no reference back to this
                // instance.
                _clientLicense.SaveLicense -= SaveLicense;
                _clientLicense.Dispose();
                _clientLicense = null;
            }
        }
        #endregion
        #region private methods
        private int VerifyLicense(string licenseFile)
        {
            // The path serves both GetLicenseData and SaveLicense, which copies saved licenses to
            // it.
            _permanentLicenseFilePath = licenseFile;
            VerifyLicense();
            return (int)_licenseStatus;
        }

        private int ApplyVerifyLicenseKey(string licenseKey, string licenseFile)
        {
            // store the license key and file location in instance variables
            // for later use by this class
            _licenseKey = licenseKey;
            _permanentLicenseFilePath = licenseFile;
            // get the maintenance expiration date and store it for later calls
            GetMaintenanceExpirationDate();
            // do a verification first in case the user specified the
            // same license key as the one that is already installed
            // think of it as an "early exit" code path
            var verificationResultsCode = VerifyLicense();
            // if license key is null or empty, and we don't currently have a
            // demo license or an expired demo, let's try to install a demo license.
            if (string.IsNullOrEmpty(_licenseKey))
            {
                // With no key, an existing demo is left alone and an expired demo is not replaced;
                // every other status reaches the demo install below.
                if (_licenseStatus == LicenseStatus.Demo)
                {
                    Log("We already have a demo license. We're done for now!");
                }
                else if (_licenseStatus == LicenseStatus.DemoExpired)
                {
                    Log("We don't have a demo license, and we will not install one.");
                }
                else
                {
                    Log("We were provided an empty or null license key and we don't already have an activated or deferred license, so let's attempt to install a demo license.");
                    var demoInstallationResult = InstallDemo();
                    Log("Results of attempting to install demo license: " + demoInstallationResult);
                    // Re-verifying after an install refreshes _licenseStatus, which is what this
                    // method returns.
                    VerifyLicense();
                }
            }
            else
            {
                // a license key was specified. let's check its validity first
                Log("We were provided a non-empty and non-null license key, so let's check the validity of the provided license key.");
                // a little bit of formatting cleanup just in case
                _licenseKey = FormatLicenseKey(_licenseKey);
                Log("Let's clean up the license key format.");
                // This check runs on the formatted key, so dashes and letter case in the input do
                // not matter.
                if (_clientLicense.VerifyInstallationCode(_licenseKey))
                {
                    Log("The provided license key passed Desaware's basic validation check, so we're going to attempt to install a full license.");
                    var fullInstallationResult = InstallLicense();
                    Log("Results of attempting to install full license: " + fullInstallationResult);
                    // Install results below 99 are treated as an attempted install, and anything
                    // from 99 up as a failure that falls back to a demo.
                    if ((int)fullInstallationResult < 99)
                    {
                        // the full license install was attempted, so verify it again
                        VerifyLicense();
                    }
                    else
                    {
                        // if there was an error, we'll want to also install a demo license
                        Log("Installing full license failed. Installing demo license instead.");
                        var demoInstallationResult = InstallDemo();
                        Log("Results of attempting to install demo license: " + demoInstallationResult);
                        VerifyLicense();
                    }
                }
                else
                {
                    // desaware says the license key is invalid
                    // (they won't tell us specifically why, so
                    // we don't actually know for sure that it is
                    // a typo - it could indeed be a *valid* key,
                    // but that has been revoked, or some other issue).
                    // we don't need to install the license at all.
                    Log("Desaware doesn't think the provided license key is valid. Let's attempt to install a demo license instead.");
                    var demoInstallationResult = InstallDemo();
                    Log("Results of attempting to install demo license: " + demoInstallationResult);
                    VerifyLicense();
                }
            }
            // The decrypted server data is empty until SaveLicense has stored a ServerData value.
            Log("User defined: " + GetUserDefinedFromLicense());
            return (int)_licenseStatus;
        }

        private InstallErrorResults InstallLicense()
        {
            return _clientLicense.InstallLicense(_licenseKey, LicenseInstallationMode);
        }

        private InstallErrorResults InstallDemo()
        {
            return _clientLicense.InstallDemo(LicenseInstallationMode);
        }

        /// <summary>
        /// Returns the library's raw validation result, or null when no license file exists, and
        /// maps the license flags onto _licenseStatus.
        /// </summary>
        private ValidationStatus? VerifyLicense()
        {
            ValidationStatus? verifyLicenseResults;
            XmlDocument licenseData = GetLicenseData();
            if (licenseData != null)
            {
                verifyLicenseResults = _clientLicense.VerifyLicense(false, licenseData);
                Log("_clientLicense.VerifyLicense(...) returned " + verifyLicenseResults);
                Log("Licensed = " + _clientLicense.Licensed);
                Log("Deferred = " + _clientLicense.DeferredLicense);
                Log("Demo = " + _clientLicense.DemoVersion);
                // Licensed and DeferredLicense can both be true, so that pair is tested first;
                // otherwise the Activated branch would take it.
                if (_clientLicense.Licensed && _clientLicense.DeferredLicense)
                {
                    _licenseStatus = LicenseStatus.Deferred;
                }
                else if (_clientLicense.Licensed)
                {
                    _licenseStatus = LicenseStatus.Activated;
                }
                else if (_clientLicense.DemoVersion)
                {
                    _licenseStatus = LicenseStatus.Demo;
                }
                else if (verifyLicenseResults == ValidationStatus.DemoExpired ||
                         verifyLicenseResults == ValidationStatus.TimeExpired ||
                         verifyLicenseResults == ValidationStatus.TimeLimited)
                {
                    _licenseStatus = LicenseStatus.DemoExpired;
                }
                else
                {
                    _licenseStatus = LicenseStatus.Disabled;
                }
            }
            else
            {
                // No license file means Disabled with no validation result, which the caller logs
                // as an empty value.
                _licenseStatus = LicenseStatus.Disabled;
                verifyLicenseResults = null;
            }
            Log("VPR in license status of " + _licenseStatus);
            return verifyLicenseResults;
        }

        private XmlDocument GetLicenseData()
        {
            // File.Exists returns false for a null path, so before a license path is set this
            // reports no data.
            if (File.Exists(_permanentLicenseFilePath))
            {
                var document = new XmlDocument();
                // Malformed XML makes Load throw; the throw propagates to the caller and, on the
                // async paths, into _asyncExceptions.
                document.Load(_permanentLicenseFilePath);
                return document;
            }
            else
            {
                return null;
            }
        }

        private static void SaveLicenseData(XmlDocument xmlDoc, string fileName)
        {
            xmlDoc.Save(fileName);
        }

        /// <summary>
        /// Handles the license object's save event. It always lets the save proceed but does the
        /// writing itself through the elevated helper, so the license can land in a protected
        /// location.
        /// </summary>
        private void SaveLicense(object sender, SaveLicenseEventArgs e)
        {
            try
            {
                // DoSave is set before the overwrite check, so the library is told to save in both
                // branches.
                e.SaveLicenseMode = SaveLicenseModes.DoSave;
                if (e.DoNotOverwriteExistingLicense)
                {
                    Log("We're not overwriting the existing license.");
                }
                else
                {
                    // The temp file can be written without elevation; the helper then copies it to
                    // _permanentLicenseFilePath.
                    string tempFile = Path.GetTempFileName();
                    SaveLicenseData(e.XMLDoc, tempFile);
                    Log("Saved license to temp file: " + tempFile);
                    // A non-zero status from the helper means the copy failed; it is logged but
                    // not raised.
                    int copyLicenseResults = CopyWithElevation(tempFile, _permanentLicenseFilePath);
                    File.Delete(tempFile);
                    if (copyLicenseResults == 0)
                    {
                        Log("Copied license file to permanent location: " + _permanentLicenseFilePath);
                    }
                    else
                    {
                        Log("Unable to copy license file to permanent location.");
                    }
                    // Only a single ServerData element is accepted; none or several leave the
                    // previous encrypted value unchanged.
                    if (e.XMLDoc != null && e.XMLDoc.GetElementsByTagName("ServerData") != null && e.XMLDoc.GetElementsByTagName("ServerData").Count == 1)
                    {
                        _encryptedServerDataText = e.XMLDoc.GetElementsByTagName("ServerData")[0].InnerText;
                        Log("Found server data node. Encrypted value: " + _encryptedServerDataText);
                    }
                    else
                    {
                        Log("Did not find server data node");
                    }
                    Log("Saved license");
                }
            }
            catch (Exception exception)
            {
                // Errors are logged rather than thrown so they do not escape into the license
                // object's event raising.
                Log(exception);
            }
        }

        private void Log(string message)
        {
            // Without a path nothing is written. Write failures are swallowed so logging never
            // breaks the operation being logged.
            if (!string.IsNullOrEmpty(_logFileName))
            {
                try
                {
                    // Each entry is a UTC timestamp, a tab, the message and a line break.
                    File.AppendAllText(_logFileName, DateTime.Now.ToUniversalTime() + "\t" + message + "\r\n");
                }
                catch (Exception)
                {
                }
            }
        }

        private void Log(Exception exception)
        {
            StringBuilder exceptionMessage = new StringBuilder();
            // Walks the inner-exception chain from outermost to innermost, appending each message
            // and stack trace, then writes the whole chain as one entry.
            while (exception != null)
            {
                exceptionMessage.Append("\r\nException thrown: ");
                exceptionMessage.Append(exception.Message);
                exceptionMessage.Append("\r\n");
                exceptionMessage.Append(exception.StackTrace);
                exception = exception.InnerException;
            }
            Log(exceptionMessage.ToString());
        }

        /// <summary>
        /// Passed as the BeginInvoke callback but does nothing; completion is detected by polling
        /// IAsyncResult.IsCompleted.
        /// </summary>
        private void MarkAsyncCallComplete(IAsyncResult result)
        {
        }

        private bool CheckForDataUpdate(decimal existingVersionNumber, int existingBuildNumber)
        {
            try
            {
                string updateVersionResults;
                using (WebClient webClient = new WebClient())
                {
                    updateVersionResults = webClient.DownloadString(VprDataUpdateVersionUrl);
                }
                // The version text is split on the letter b, so "2.5b17" gives version 2.5 and
                // build 17. A missing part or an unparsable number throws, and the catch returns
                // false.
                string[] parts = updateVersionResults.Trim().Split(new char[] { 'b' });
                decimal remoteVersionNumber = decimal.Parse(parts[0].Trim());
                int remoteBuildNumber = int.Parse(parts[1].Trim());
                // Against a local 2.5 build 16, remote 2.5b17 returns true. Against 2.4 build 99
                // it returns true because the version alone is higher. Against 2.6 build 0 it
                // returns false.
                if (remoteVersionNumber == existingVersionNumber)
                {
                    if (remoteBuildNumber > existingBuildNumber)
                    {
                        return true;
                    }
                }
                else if (remoteVersionNumber > existingVersionNumber) {
                    return true;
                }
                return false;
            }
            catch (Exception exception)
            {
                Log("Could not check for data update. Exception: " + exception.Message);
                return false;
            }
        }

        private string FormatLicenseKey(string licenseKey)
        {
            if (!string.IsNullOrEmpty(licenseKey))
            {
                // Upper-cases the key, strips dashes and puts a dash after every five characters.
                // For example, "abcde-fghij-klmno" becomes "ABCDEFGHIJKLMNO", then gets dashes at
                // index 5 and index 11 to give "ABCDE-FGHIJ-KLMNO". The step is 6 because each
                // insert lengthens the string by one, and the loop test keeps a trailing dash off.
                licenseKey = licenseKey.ToUpper().Replace("-", "");
                for (int i = 5; i < licenseKey.Length; i += 6)
                    licenseKey = licenseKey.Insert(i, "-");
            }
            return licenseKey;
        }

        private int DoDataUpdate(string vprDataFileLocation)
        {
            DataUpdateStatus status = DataUpdateStatus.Unknown;
            // Only statuses that IsMaintenanceExpired accepts reach the download; the others yield
            // Expired without downloading.
            if (!IsMaintenanceExpired())
            {
                string vprDataFileLocationAfterDownload = "";
                try
                {
                    vprDataFileLocationAfterDownload = DownloadDataUpdate();
                }
                catch (Exception exception)
                {
                    Log("Exception thrown while trying to download data update: " + exception.Message);
                    status = DataUpdateStatus.DownloadFailed;
                }
                // The copy is only tried after a successful download, and the downloaded temp file
                // is deleted whatever the copy result.
                if (status != DataUpdateStatus.DownloadFailed)
                {
                    try
                    {
                        // A helper status of 0 means success; any other value or a thrown error
                        // becomes CopyFailed.
                        if (0 == CopyWithElevation(vprDataFileLocationAfterDownload, vprDataFileLocation))
                        {
                            status = DataUpdateStatus.Successful;
                        }
                        else
                        {
                            status = DataUpdateStatus.CopyFailed;
                        }
                    }
                    catch (Exception exception)
                    {
                        Log("Exception thrown while trying to copy database file: " + exception.Message);
                        status = DataUpdateStatus.CopyFailed;
                    }
                    File.Delete(vprDataFileLocationAfterDownload);
                }
            }
            else
            {
                status = DataUpdateStatus.Expired;
            }
             
            // Every outcome, Expired included, is reported to the server. The status integer is
            // what EndDoDataUpdate returns.
            RecordDataUpdateAttempt(status == DataUpdateStatus.Successful);
            return (int)status;
        }

        private int CopyWithElevation(string fromFile, string toFile)
        {
            // The lock keeps each request paired with its reply on the shared stream when several
            // worker threads copy at once. Monitor is re-entrant, so StartHighElevationCopyProcess
            // can take the same lock inside.
            using (LockHelper.Lock(_lock))
            {
                StartHighElevationCopyProcess();
                // The writer and reader are not disposed because disposing them would close the
                // shared stream needed for later copies.
                var ipcStreamWriter = new BinaryWriter(_highElevationCopyProcessIpcStream);
                // Message layout: an Int32 message id, then the source and destination paths as
                // length-prefixed strings, then a blocking read of an Int32 status reply.
                ipcStreamWriter.Write(IpcHelper.CopyFileMessageId);
                Log("Sent CopyFileMessageId");
                ipcStreamWriter.Write(fromFile);
                Log("Sent fromFile string: " + fromFile);
                ipcStreamWriter.Write(toFile);
                Log("Sent toFile string: " + toFile);
                ipcStreamWriter.Flush();
                Log("Flushed the writer");
                var ipcStreamReader = new BinaryReader(_highElevationCopyProcessIpcStream);
                // Blocks until the helper answers; callers treat 0 as success.
                int status = ipcStreamReader.ReadInt32();
                Log("Read status code returned from high elevation copy process: " + status);
                return status;
            }
        }

        /// <summary>
        /// Reports the outcome with a GET request carrying the license key and a true/false flag in
        /// the query string; failures are only logged.
        /// </summary>
        public void RecordDataUpdateAttempt(bool wasSuccessful)
        {
            try
            {
                string result;
                using (WebClient webClient = new WebClient())
                {
                    result = webClient.DownloadString(VprDataUpdateServiceUrl + "?licenseKey=" + _licenseKey + "&wasSuccessful=" + (wasSuccessful ? "true" : "false"));
                }
                Log("Notified the server of our data update attempt (which " + (wasSuccessful ? "succeeded" : "failed") + "). Response we got back: " + result);
            }
            catch (Exception exception)
            {
                Log("Could not notify the server of our data update attempt. Exception: " + exception.Message);
            }
        }

        private string DownloadDataUpdate()
        {
            // GetTempFileName creates an empty file first, which DownloadFile overwrites; the
            // caller deletes it after copying.
            string tempFileName = Path.GetTempFileName();
            using (WebClient webClient = new WebClient())
            {
                webClient.DownloadFile(VprDataUpdateFileUrl, tempFileName);
            }
            return tempFileName;
        }

        private DateTime? GetMaintenanceExpirationDate()
        {
            // Only a successful parse is cached. A missing or unparsable value leaves the field
            // null, so a later call tries again once server data has arrived.
            if (!_maintenanceExpirationDate.HasValue)
            {
                DateTime expirationDate;
                if (DateTime.TryParse(GetUserDefinedFromLicense(), out expirationDate))
                {
                    _maintenanceExpirationDate = expirationDate;
                }
            }
            return _maintenanceExpirationDate;
        }

        private string GetUserDefinedFromLicense()
        {
            byte[] unencryptedKey = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            // Without saved ServerData there is nothing to decrypt, so null is returned and the
            // date parse in the caller fails.
            if (!String.IsNullOrEmpty(_encryptedServerDataText))
            {
                return _clientLicense.GetEncryptedServerData(_clientLicense.ApplicationName, unencryptedKey, _encryptedServerDataText);
            }
            else
            {
                return null;
            }
        }

        private int GetNewAsynchronousHandle()
        {
            // The increment runs under the shared lock so concurrent Begin calls never receive the
            // same handle; handles start at 0.
            using (LockHelper.Lock(_lock))
            {
                return _nextAsynchronousHandle++;
            }
        }

        private void EnsureLicenseWasVerified()
        {
            // Unknown is only the constructor's value, since every VerifyLicense pass sets another
            // status.
            if (_licenseStatus == LicenseStatus.Unknown)
            {
                throw new InvalidOperationException("You must verify the license before calling this method.");
            }
        }

        private void StartHighElevationCopyProcess()
        {
            using (LockHelper.Lock(_lock))
            {
                if (_highElevationCopyProcess == null)
                {
                    // WaitForConnection listens on a loopback port and runs this callback with
                    // that port, so the helper is launched with it as its argument. It then blocks
                    // until the helper connects back.
                    _highElevationCopyProcessIpcStream = IpcHelper.WaitForConnection(port =>
                    {
                        // The helper executable is expected beside this assembly. UseShellExecute
                        // is needed because starting a program that requires elevation fails
                        // without the shell.
                        ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), HighElevationAppName), port.ToString());
                        startInfo.UseShellExecute = true;
                        _highElevationCopyProcess = Process.Start(startInfo);
                    });
                    Log("Started high elevation copy process");
                }
            }
        }

        private void StopHighElevationCopyProcess()
        {
            using (LockHelper.Lock(_lock))
            {
                // Nothing to stop if no elevated copy was ever made.
                if (_highElevationCopyProcess != null)
                {
                    // Disposing the writer also closes the socket stream once the close message is
                    // sent.
                    using (var ipcStreamWriter = new BinaryWriter(_highElevationCopyProcessIpcStream))
                    {
                        ipcStreamWriter.Write(IpcHelper.CloseProgramMessageId);
                    }
                    Log("Sent close signal to process");
                    // Waits without a timeout for the helper to exit after the close message.
                    _highElevationCopyProcess.WaitForExit();
                    Log("Process exited");
                    _highElevationCopyProcess = null;
                }
            }
        }
        #endregion
        /// <summary>
        /// A parameterless delegate, so lambdas can be started with BeginInvoke and tracked through
        /// IAsyncResult.
        /// </summary>
        private delegate void WorkItem();
    }
}
