/*
 * Works out whether a host runs Red Hat Enterprise Linux, using the text passed in, and then
 * checks whether an rpm package matching "besagent" is installed. DetermineOS scans the input for
 * an architecture marker and the major release digit, then builds an OS type string and hands it
 * to CheckClientInstall. CheckClientInstall runs the rpm query through either the external client
 * or the SSH client, and writes the OS, status text and install flag onto the host status info. It
 * returns true only when the type starts with "rhel".
 */
using log4net;
using PluginBase;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using Tamir.SharpSsh;

namespace PluginDetectRedHat
{
    public class RedHatPlugin :  IDetectPlugin
    {
        private readonly ILog _log = LogManager.GetLogger(typeof (RedHatPlugin));
        public bool DetermineOS(string input, OSInfo osInfo, SshExec client, ExternalClient extClient, bool doSudo)
        {
            string os = "Unknown";
            string arch = "";
            string rhelVersion = "";
            StringReader reader = new StringReader(input);
            string line;

            while ((line = reader.ReadLine()) != null)
            {
                _log.Debug($"processing line in DetermineOS:{line} on {osInfo.HSI.Host}");
                Match m = Regex.Match(line, "x86_64");
                if (m.Success) arch = "x64";
                // Only the first digit after "release" is captured, so "release 6.5" gives "6". A
                // later matching line overwrites an earlier one.
                m = Regex.Match(line, "Red Hat Enterprise Linux.*release (\\d).*");
                if (m.Success) rhelVersion = m.Groups[1].Value;
            }

            reader.Close();

            if (rhelVersion.Length != 0)
            {
                _log.Debug($"rhelVersion found on {osInfo.HSI.Host}");
                // A version outside 3 to 6 finds no key and leaves the type "Unknown". For
                // example, "6" seen together with "x86_64" gives "rhel6x64".
                Hashtable description2type = new Hashtable { { "3",  $"rhel3{arch}"}, { "4",  $"rhel4{arch}" }, { "5", $"rhel5{arch}" }, { "6", $"rhel6{arch}" } };
                os = (string)description2type[rhelVersion] ?? "Unknown";
                _log.Debug($"ostype set to {os} on {osInfo.HSI.Host}");
            }

            return CheckClientInstall(osInfo.UseExternals, osInfo.HSI, os, extClient, client, doSudo);
        }

        public bool CheckClientInstall(bool useExternals, HostStatusInfo hsi, string ostype, ExternalClient extClient, SshExec client, bool doSudo)
        {
            string clientStatus = "Client not Installed";
            bool clientInstalled = false;
            // An "Unknown" type returns false without running any command and leaves the host info
            // unchanged.
            if (ostype.StartsWith("rhel"))
            {
                string retVal;
                if (useExternals)
                {
                    _log.Debug($"ostype is rhel, running >rpm -qa | grep -i besagent< using external tools on {hsi.Host}");
                    retVal = extClient.RunCommand("rpm -qa | grep -i besagent");
                }
                else
                {
                    _log.Debug($"ostype is rhel, running >rpm -qa | grep -i besagent< on {hsi.Host}");
                    // The SSH client is connected here only when needed, and it is closed again
                    // below on this path only.
                    if (!client.Connected) client.Connect();
                    retVal = client.RunCommand("rpm -qa | grep -i besagent");
                }

                // Any non-empty output counts as installed.
                if (retVal.Length != 0)
                {
                    _log.Debug($"rpm -qa | grep -i bes returned: {retVal}");
                    _log.Debug($"client agent found on {hsi.Host}");
                    // The text after the first hyphen is kept, so "agent-1.2-3" gives "1.2-3".
                    // With no hyphen, IndexOf returns -1, so the whole output is kept.
                    clientStatus = $"Client Installed: {retVal.Substring(retVal.IndexOf("-") + 1).Trim()}";
                    clientInstalled = true;
                }
                if (!useExternals) client.Close();
                hsi.OS = ostype;
                hsi.Status = clientStatus;
                hsi.ClientInstalled = clientInstalled;
                return true;
            }
            return false;
        }

    }
}
