/*
 * Works out whether a host runs AIX 5, 6 or 7 from command output and, if so, checks whether the
 * BESClient package is installed. DetermineOS scans the output for an AIX line, builds a name such
 * as "AIX6" and passes it to CheckClientInstall. CheckClientInstall runs lslpp, either over SSH or
 * through the external client, parses the version and writes the OS, status and install flag into
 * the host's HostStatusInfo.
 */
using System.IO;
using System.Text.RegularExpressions;
using Tamir.SharpSsh;
using PluginBase;
using IDetectPlugin = PluginBase.IDetectPlugin;
using log4net;

namespace PluginDetectAix
{
    public class AixPlugin : IDetectPlugin
    {
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof (AixPlugin));
       


        public bool DetermineOS(string input, OSInfo osInfo, SshExec client, ExternalClient extClient, bool doSudo)
        {
            StringReader reader = new StringReader(input);
            string os = "Unknown";

            string line = reader.ReadLine();
            while (line != null)
            {
                _log.Debug(string.Format("processing line in DetermineOS:{0} on {1}", line, osInfo.HSI.Host));
                // Greedy matching takes the last pair of space-delimited single digits, and the
                // second becomes the version; "AIX box 3 6 00F" gives "AIX6".
                Match match = Regex.Match(line, @"^AIX.* (\d) (\d) ");
                if (match.Success)
                {
                    // A later matching line overwrites an earlier one, and with no match os stays
                    // "Unknown", which CheckClientInstall rejects.
                    os = string.Format("AIX{0}", match.Groups[2].Value);
                }
                line = reader.ReadLine();
            }
            reader.Close();



            return CheckClientInstall(osInfo.UseExternals,osInfo.HSI, os, extClient, client, doSudo);

        }



        public bool CheckClientInstall(bool useExternals,HostStatusInfo hsi, string ostype, ExternalClient extClient, SshExec client, bool doSudo)
        {
            string clientvers = "Client not Installed";
            bool clientinstalled = false;

            // Any other name returns false without running a command or touching the host status.
            if(ostype == "AIX5" || ostype == "AIX6" || ostype == "AIX7")
            {
                string sOutput = "";
                string sError = "";
                if (useExternals)
                {
                    _log.Debug(
                        string.Format(
                            "ostype is AIX, running >lslpp -L BESClient | grep BESClient< using external tools on {0}",
                            hsi.Host));
                    extClient.RunCommand("lslpp -L BESClient | grep BESClient", ref sOutput, ref sError);
                }
                else
                {
                    _log.Debug(
                        string.Format(
                            "ostype is AIX, running >lslpp -L BESClient | grep BESClient< on {0}",
                            hsi.Host));
                    // The SSH client is opened here and closed further down only on this branch,
                    // while the external client is used as handed in.
                    client.Connect();
                    client.RunCommand("lslpp -L BESClient | grep BESClient", ref sOutput, ref sError);
                }
                // If stdout is empty, stderr is parsed and logged instead.
                string output = (sOutput.Length > 0 ? sOutput : sError);

                _log.Debug(
                    string.Format(
                        "results from >lslpp -L BESClient | grep BESClient< on {0}:{1}",
                        hsi.Host, output));
                Match m1 = Regex.Match(output, @"BESClient[\t|\s]+(\d+\.\d+\.\d+\.\d+)");
                if (m1.Success)
                {
                    _log.Debug(
                        string.Format(
                            "client agent found on {0}",
                            hsi.Host));
                    clientvers = string.Format("Client Installed: {0}", m1.Groups[1]);
                    clientinstalled = true;
                }

                if (!useExternals)
                {
                    client.Close();
                }
 
                hsi.OS = ostype;
                hsi.Status = clientvers;
                hsi.ClientInstalled = clientinstalled;
                // True means the host was recognised as AIX, and ClientInstalled tells whether the
                // agent was found.
                return true;
            }
            return false;
        }
    }
}
