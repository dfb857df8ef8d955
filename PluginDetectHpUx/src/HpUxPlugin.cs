using PluginBase;
using log4net;
using System.IO;
using System.Text.RegularExpressions;
using Tamir.SharpSsh;

namespace PluginDetectHpUx
{
    /// <summary>
    /// HP-UX Detection Plugin
    /// </summary>
    public class HpUxPlugin: PluginBase.IDetectPlugin
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(HpUxPlugin));

        /// <summary>
        /// This function determines what OS type we are checking for, if the output in input
        /// is compatible with this plugin, it will return true and fill in the hsi
        /// information with OS type and status
        /// </summary>
        /// <param name="input">the output from the previous command</param>
        /// <param name="osInfo">the os info object used to store information about the OS in the Chain of Responsibility for Plugins</param>
        /// <param name="client">the SshExec session for running remote commands on the host</param>
        /// <param name="extClient">External command client to be used as SshExec is problematic on some hosts</param>
        /// <param name="doSudo">use sudo with commands</param>
        /// <returns>true if the plugin can determine the OS</returns>
        public bool DetermineOS(string input, PluginBase.OSInfo osInfo, Tamir.SharpSsh.SshExec client, PluginBase.ExternalClient extClient, bool doSudo)
        {
            StringReader sr = new StringReader(input);
            string OStype = "Unknown";
            string line = sr.ReadLine();

            while (line != null)
            {
                _log.Debug(string.Format("processing line in DetermineOS:{0} on {1}", line, osInfo.HSI.Host));
                // Any line starting with "HP-UX" marks the host; later lines never reset it, so
                // one match anywhere in the input is enough.
                Match m = Regex.Match(line, @"^HP-UX.*");
                if (m.Success)
                {
                    OStype = "HP-UX";
                }

                line = sr.ReadLine();
            }
            sr.Close();
            // Always delegates, even when no line matched; CheckClientInstall then returns false
            // so the next plugin in the chain can try the host.
            return CheckClientInstall(osInfo.UseExternals, osInfo.HSI, OStype, extClient, client, doSudo);
        }

        /// <summary>
        /// check if client installed and pull version if it is on the HP-UX machine
        /// </summary>
        /// <param name="useExternals">if true, use outside tools</param>
        /// <param name="hsi">the host info object</param>
        /// <param name="ostype">OS type string</param>
        /// <param name="extClient">External command client to be used as SshExec is problematic on some hosts</param>
        /// <param name="client">SshExec client for running command on host</param>
        /// <param name="doSudo">use sudo with commands</param>
        /// <returns>true if we can determine installed or not</returns>
        public bool CheckClientInstall(bool useExternals, PluginBase.HostStatusInfo hsi, string ostype, PluginBase.ExternalClient extClient, Tamir.SharpSsh.SshExec client, bool doSudo)
        {
            // Default result when the agent row is not found; still counts as a determined state,
            // so true is returned.
            string status = "Client not Installed";
            bool installed = false;

            // Only the exact string "HP-UX" runs the remote check; any other OS type leaves hsi
            // untouched.
            if (ostype == "HP-UX")
            {
                string stdout = "";
                string stderr = "";

                if (useExternals)
                {
                    _log.Debug(string.Format("ostype is HP-UX, running >swlist BESAgent< using external tools on {0}", hsi.Host));
                    extClient.RunCommand(@"swlist BESAgent", ref stdout, ref stderr);
                }
                else
                {
                    _log.Debug(string.Format("ostype is HP-UX, running >swlist BESAgent< on {0}", hsi.Host));
                    //check if we are connected
                    if (!client.Connected) client.Connect();
                    client.RunCommand(@"swlist BESAgent", ref stdout, ref stderr);
                }
                // Falls back to stderr when stdout is empty, so an error text such as a missing
                // package is still logged and matched against, and simply fails the match.
                string output = (stdout.Length == 0) ? stderr : stdout;
                _log.Debug(string.Format("results from >swlist BESAgent< on {0}:{1}", hsi.Host, output));
                Match m = Regex.Match(output, @"BESAgent[\t|\s]+(\d+\.\d+\.\d+\.\d+)[\s|\t]+BESAgent");
                if (m.Success)
                {
                    _log.Debug(string.Format("client agent found on {0}", hsi.Host));
                    status = string.Format("Client Installed: {0}", m.Groups[1]);
                    installed = true;
                }

                //cleanup if not using external stuff
                if (!useExternals) client.Close();

                //fill in and exit
                hsi.OS = ostype;
                hsi.Status = status;
                hsi.ClientInstalled = installed;
                // True means this plugin handled the host, whether or not the agent was found.
                return true;
            }

            return false;
        }
    }
}
