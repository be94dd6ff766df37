using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.VisualBasic;
using Zenrofen.VPR.VPR28Extension;
namespace Zenrofen.VPR.VPR28Extension.Tests
{
    // Plays the VBScript host's part, with an update server of the tests' own reached through http_proxy.
    internal static class Host
    {
        internal static readonly int UpdateServerPort;

        static Host()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            UpdateServerPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + UpdateServerPort);
        }

        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static VPRPhoneHome Create(string logFile)
        {
            var phoneHome = (VPRPhoneHome)Interaction.CreateObject("VPRPhoneHome.VPRPhoneHome");
            phoneHome.SetLogFilePath(logFile);
            return phoneHome;
        }

        /// <summary>
        /// Polls every 20 ms with no timeout, then returns the same handle so it can go straight
        /// into an End call, as ApplyKey does.
        /// </summary>
        internal static int Await(VPRPhoneHome phoneHome, int handle)
        {
            while (!phoneHome.IsAsyncCallComplete(handle))
                Thread.Sleep(20);
            return handle;
        }

        internal static int ApplyKey(VPRPhoneHome phoneHome, string licenseKey, string licenseFile)
        {
            return phoneHome.EndApplyVerifyLicenseKey(Await(phoneHome, phoneHome.BeginApplyVerifyLicenseKey(licenseKey, licenseFile)));
        }

        internal static Process StartUpdateServer(string folder)
        {
            string exe = Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "UpdateServer.exe");
            // Both paths are quoted so that folders with spaces survive the argument split.
            var startInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + UpdateServerPort + " \"" + folder + "\"");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            Process server = Process.Start(startInfo);
            // Blocks until the server prints its "listening" line, which comes after
            // listener.Start, so the port is bound before any request is made.
            server.StandardOutput.ReadLine();
            return server;
        }
    }
}
