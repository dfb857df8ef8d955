/*
 * Works out from text output whether a host runs SunOS/Solaris, then checks for the BESagent
 * package on it. DetermineOS scans each input line for a release number and CPU hint and builds an
 * OS tag such as "sol10x86". It passes the tag to CheckClientInstall. That method queries the
 * package over the external client or the SSH session and records OS, status and install flag on
 * the host's status object.
 */
using PluginBase;
using log4net;
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;

using Tamir.SharpSsh;





namespace PluginDetectSunOs
{
    public class SunOsPlugin : IDetectPlugin
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(SunOsPlugin));

        public bool DetermineOS(string input, OSInfo osInfo, SshExec client, ExternalClient extClient, bool doSudo)
        {
            StringReader reader = new StringReader(input);
            var ostype = "Unknown";
            var arch = "";
            var version = "";

            String line = reader.ReadLine();
            while (line != null)
            {
                _log.Debug(String.Format("processing line in DetermineOS:{0} on {1}", line, osInfo.HSI.Host));
                // Arch is overwritten by each matching line, so a later i386 SunOS line replaces
                // an earlier "x64".
                Match match = Regex.Match(line, "x86_64");
                if (match.Success)
                    arch = "x64";

                // The greedy .* backtracks from the end, so group 1 takes the rightmost
                // digit.digit(s) match. For "SunOS h 5.10 Generic i386" it gives "5.10".
                match = Regex.Match(line, @"^SunOS.*(\d\.\d\d?).*(sparc)?(i386)?.*");
                if (match.Success)
                {
                    version = match.Groups[1].Value;
                    match = Regex.Match(line, @"^SunOS.*(\d\.\d\d?).*i386.*");
                    if (match.Success)
                    {
                        arch = "x86";
                    }

                }
                line = reader.ReadLine();
            }
            reader.Close();

            // With no SunOS line, ostype stays "Unknown", so CheckClientInstall returns false and
            // leaves the host fields unchanged.
            if (version.Length > 0)
            {
                // Keeps only the digits after the dot: "5.10" gives "10", so with no arch hint the
                // tag is "sol10".
                Match match = Regex.Match(version, @"\d\.(\d\d?)");
                ostype = String.Format("sol{0}{1}", match.Groups[1].Value, arch);
                _log.Debug(String.Format("ostype set to {0} on {1}", ostype, osInfo.HSI.Host));
            }
            return CheckClientInstall(osInfo.UseExternals, osInfo.HSI, ostype, extClient, client, doSudo);
        }

        public bool CheckClientInstall(bool useExternals, HostStatusInfo hsi, String ostype, ExternalClient extClient, SshExec client, bool doSudo)
        {
            String status = "Client not Installed";
            bool clientInstalled = false;


            if (ostype.StartsWith("sol"))
            {
                string input;
                if (useExternals)
                {
                    _log.Debug(String.Format(@"ostype is sol, running >pkginfo -l BESagent | grep VERSION< using external tools on {0}", hsi.Host));
                    input = extClient.RunCommand(@"pkginfo -l BESagent | grep VERSION");
                    // Output containing "error" in any case counts as empty, meaning not
                    // installed.
                    if (input.ToLower().Contains("error"))
                    {
                        input = "";

                    }
                }
                else
                {
                    if (!client.Connected)
                    {
                        client.Connect();
                    }

                    if (doSudo)
                    {
                        _log.Debug(String.Format(@"ostype is sol, running >sudo -S pkginfo -l BESagent | grep VERSION< on {0}", hsi.Host));
                        input = client.RunCommand(@"sudo -S pkginfo -l BESagent | grep VERSION");
                        _log.Debug(input);
                    }
                    else
                    {
                        _log.Debug(String.Format(@"ostype is sol, running >pkginfo -l BESagent | grep VERSION< on {0}", hsi.Host));
                        input = client.RunCommand(@"pkginfo -l BESagent | grep VERSION");
                    }
                }
                if (input.Length > 0)
                {
                    _log.Debug(String.Format(@"client agent found on {0}", hsi.Host));
                    // Skips the colon and the following space: "VERSION: 9.2" gives "Client
                    // Installed: 9.2". With no colon, IndexOf returns -1 and only the first
                    // character is dropped.
                    status = String.Format("Client Installed: {0}", input.Substring(input.IndexOf(":") + 2)).Trim();
                    clientInstalled = true;
                }
                // The SSH session is closed here even if it was already connected before the call.
                if (!useExternals)
                {
                    client.Close();
                }
                hsi.OS = ostype;
                hsi.Status = status;
                hsi.ClientInstalled = clientInstalled;
                return true;
            }
            return false;
        }
    }
}
