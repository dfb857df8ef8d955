/*
 * Decides whether a host runs zLinux by scanning command output for "s390x", then checks whether
 * an agent package is installed. The rpm query runs through either the external client or the SSH
 * session. The resulting OS, status text and installed flag are written onto the host's status
 * record.
 */
using System.IO;
using System.Text.RegularExpressions;
using PluginBase;
using log4net;
using Tamir.SharpSsh;

namespace PluginDetectZLinux {
    public class ZLinuxPlugin : IDetectPlugin {
        private readonly ILog _log = LogManager.GetLogger(typeof(ZLinuxPlugin));

        public bool DetermineOS(string input, OSInfo osInfo, SshExec client, ExternalClient extClient, bool doSudo) {
            var sr = new StringReader(input);
            string ostype = "Unknown";

            // read all lines
            var line = sr.ReadLine();
            while (line != null) {
                _log.Debug($"processing line in DetermineOS:{line} on {osInfo.HSI.Host}");
                // A match anywhere in any line sets zLinux, and later lines never reset it.
                var m = Regex.Match(line, "s390x");
                if (m.Success) {
                    ostype = "zLinux";
                }

                line = sr.ReadLine();
            }

            sr.Close();

            // Returns false without touching the host status when no "s390x" line was seen.
            return CheckClientInstall(osInfo.UseExternals, osInfo.HSI, ostype, extClient, client, doSudo);
        }


        public bool CheckClientInstall(bool useExternals, HostStatusInfo hsi, string ostype, ExternalClient extClient,
            SshExec client, bool doSudo) {
            string status = "Client not Installed";
            var installed = false;

            if (ostype == "zLinux") {
                string line;
                if (useExternals) {
                    _log.Debug(
                        $"ostype is zLinux, running >rpm -qa | grep -i besagent< using external tools on {hsi.Host}");
                    line = extClient.RunCommand("rpm -qa | grep -i besagent");
                }
                else {
                    _log.Debug($"ostype is zLinux, running >rpm -qa | grep -i besagent< on {hsi.Host}");
                    if (!client.Connected) {
                        client.Connect();
                    }
                    line = client.RunCommand("rpm -qa | grep -i besagent");
                }

                // Any non-empty grep output counts as installed.
                if (line.Length != 0) {
                    _log.Debug($"rpm -qa | grep -i bes returned: {line}");
                    _log.Debug($"client agent found on {hsi.Host}");
                    // Keeps the text after the first hyphen, so "besagent-9.5-1" yields "9.5-1";
                    // with no hyphen, IndexOf gives -1, so the whole line is kept.
                    status = $"Client Installed: {line.Substring(line.IndexOf("-") + 1).Trim()}";
                    installed = true;
                }

                if (!useExternals) {
                    client.Close();
                }

                hsi.OS = ostype;
                hsi.Status = status;
                hsi.ClientInstalled = installed;
                return true;
            }

            return false;
        }
    }
}
