/*
 * Works out whether a host runs Fedora Core and whether a BESAgent package is installed on it.
 * DetermineOS scans the given text for an x86_64 marker and a Fedora Core release digit, maps
 * these to an os type such as fc6x64, then passes it to CheckClientInstall. That method queries
 * rpm through the external client or the SSH client, writes OS, status and install flag into the
 * host status info, and returns true; for a non-fc type it returns false and leaves that info
 * untouched.
 */
using log4net;
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using Tamir.SharpSsh;

namespace PluginDetectFedora
{
    public class FedoraPlugin : PluginBase.IDetectPlugin
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(FedoraPlugin));

        public bool DetermineOS(String input, PluginBase.OSInfo osInfo, SshExec client, PluginBase.ExternalClient extClient, bool doSudo)
        {
            StringReader reader = new StringReader(input);
            String ostype = "Unknown";
            String fcArch = "";
            String version = "";

            String line = reader.ReadLine();
            while (line != null)
            {
                _log.Debug(String.Format("processing line in DetermineOS:{0} on {1}", line, osInfo.HSI.Host));
                // Any line mentioning x86_64 sets the suffix and nothing resets it, so line order
                // does not affect the architecture.
                Match m = Regex.Match(line, @"x86_64");
                if (m.Success)
                {
                    fcArch = "x64";
                }
                // Only one digit is captured, and a later matching line overwrites an earlier one;
                // "Fedora Core release 6 (Zod)" yields "6".
                m = Regex.Match(line, @"^Fedora Core release (\d).*");
                if (m.Success)
                {
                    version = m.Groups[1].Value;
                }

                line = reader.ReadLine();
            }
            reader.Close();
            if (version.Length > 0)
            {
                Hashtable versionMap = new Hashtable { { "3", $"fc3{fcArch}" }, { "4", $"fc4{fcArch}" }, { "5", $"fc5{fcArch}" }, { "6", $"fc6{fcArch}" }, { "7", $"fc7{fcArch}" } };
                // A version outside 3 to 7 gives a null lookup, so ostype stays "Unknown" and
                // CheckClientInstall returns false.
                ostype = (string)versionMap[version] ?? ostype;
                _log.Debug(String.Format("ostype set to {0} on {1}", ostype, osInfo.HSI.Host));
            }

            return CheckClientInstall(osInfo.UseExternals, osInfo.HSI, ostype, extClient, client, doSudo);
        }

        public bool CheckClientInstall(bool useExternals, PluginBase.HostStatusInfo hsi, String ostype, PluginBase.ExternalClient extClient, SshExec client, bool doSudo)
        {
            String status = "Client not Installed";
            bool clientInstalled = false;
            if (ostype.StartsWith("fc"))
            {
                String output;
                if (useExternals)
                {
                    _log.Debug(String.Format("ostype is fc, running >rpm -qa | grep -i besagent< using external tools on {0}", hsi.Host));
                    output = extClient.RunCommand("rpm -qa | grep -i besagent");
                }
                else
                {
                    _log.Debug(String.Format("ostype is fc, running >rpm -qa | grep -i besagent< on {0}", hsi.Host));
                    if (!client.Connected) client.Connect();
                    output = client.RunCommand("rpm -qa | grep -i besagent");
                }
                if (output.Length > 0)
                {
                    _log.Debug(String.Format("rpm -qa | grep -i bes returned: {0}", output));
                    _log.Debug(String.Format("client agent found on {0}", hsi.Host));
                    // The text after the first hyphen is kept, so "BESAgent-x.y" gives "Client
                    // Installed: x.y"; with no hyphen IndexOf returns -1 and the whole trimmed
                    // output is used.
                    status = $"Client Installed: {(output.Substring(output.IndexOf("-") + 1)).Trim()}";
                    clientInstalled = true;

                }
                // The SSH connection is closed here whether or not this method opened it.
                if (!useExternals) client.Close();

                hsi.OS = ostype;
                hsi.Status = status;
                hsi.ClientInstalled = clientInstalled;
                return true;
            }
            return false;
        }
    }
}
