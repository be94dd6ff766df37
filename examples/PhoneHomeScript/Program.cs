// Example: does the VBScript host's part, in the order of the "vbScript Usage" comments of VPRPhoneHome.
// Usage: mono PhoneHomeScript.exe <vprPath> <licenseFile> <vprDataFile> <dataVersion> <dataBuild> <logFile>
using System;
using System.Globalization;
using System.Threading;
using Microsoft.VisualBasic;
using Zenrofen.VPR.VPR28Extension;
namespace Zenrofen.VPR.PhoneHomeScript
{
    /// <summary>
    /// Runs one VBScript-style session from start to end: the licence check, then the status
    /// queries, then the data update check, then an optional download.
    /// </summary>
    public class Program
    {
        private static void Main(string[] arguments)
        {
            string vprPath = arguments[0];
            // The object is created late-bound from its registered ProgID, as a script would
            // create it, and cast to VPRPhoneHome; the using block disposes it once the session
            // ends.
            using (var vprPhoneHome = (VPRPhoneHome)Interaction.CreateObject("VPRPhoneHome.VPRPhoneHome"))
            {
                vprPhoneHome.SetLogFilePath(arguments[5]);
                // Each Begin call returns an int handle. The loop that follows polls
                // IsAsyncCallComplete every 333 ms, and the matching End call is made only after
                // that, with the same handle.
                int handle = vprPhoneHome.BeginApplyVerifyLicenseKey(vprPhoneHome.GetLicenseKey(vprPath), arguments[1]);
                while (!vprPhoneHome.IsAsyncCallComplete(handle))
                    Thread.Sleep(333);
                Console.WriteLine("License status is: " + vprPhoneHome.EndApplyVerifyLicenseKey(handle));
                Console.WriteLine("Days left in demo: " + vprPhoneHome.GetDemoNumberDaysLeft());
                Console.WriteLine("Maintenance expired: " + vprPhoneHome.IsMaintenanceExpired());
                Console.WriteLine("Registrant: " + vprPhoneHome.GetLicenseRegistrant(vprPath));
                Console.WriteLine("Organization: " + vprPhoneHome.GetLicenseOrganization(vprPath));

                // The data version is parsed with the invariant culture, so "2.8" reads as 2.8m
                // even where the local decimal separator is a comma; the build number uses the
                // current culture.
                handle = vprPhoneHome.BeginCheckForDataUpdate(decimal.Parse(arguments[3], CultureInfo.InvariantCulture), int.Parse(arguments[4]));
                while (!vprPhoneHome.IsAsyncCallComplete(handle))
                    Thread.Sleep(333);
                if (vprPhoneHome.EndCheckForDataUpdate(handle))
                {
                    Console.WriteLine("Yes, update is available.");
                    // The download starts only when an update exists and
                    // ShouldNotifyUserOfDataUpdate also agrees; LicenceTests shows that it returns
                    // false while a reminder set some days ahead is still pending.
                    if (vprPhoneHome.ShouldNotifyUserOfDataUpdate())
                    {
                        // arguments[2] is the data file the update replaces. A progress line is
                        // printed on each 333 ms poll.
                        handle = vprPhoneHome.BeginDoDataUpdate(arguments[2]);
                        while (!vprPhoneHome.IsAsyncCallComplete(handle))
                        {
                            Console.WriteLine("Downloading data update...");
                            Thread.Sleep(333);
                        }
                        Console.WriteLine("Data update status: " + vprPhoneHome.EndDoDataUpdate(handle));
                    }
                }
                else
                {
                    Console.WriteLine("No, update is not available.");
                }
            }
        }
    }
}
