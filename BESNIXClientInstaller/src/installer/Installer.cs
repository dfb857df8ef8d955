/*
 * Runs the agent install for one host on a thread-pool thread: DoWork queues DoInstall, which
 * stores the InstallerInfo in _info, checks su credentials, opens /tmp, uploads files, then either
 * refreshes an installed client's masthead or runs a full install followed by detection. Each
 * remote step opens fresh clients and uses the external client, an su session or a direct SSH
 * connection, as the settings pick. Commands pass through updateSudoCmd, which can embed the
 * password between markers that MaskPassword hides in logs and strips before sending. Log feeds
 * progress to the host status and StatusMessageEvent; WorkCompleteEvent reports done or error.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using PluginBase;
using Tamir.SharpSsh;
using BESNIXClientInstaller.components.config;
using BESNIXClientInstaller.components.os;
using log4net;

namespace BESNIXClientInstaller.components.installer {
    public class Installer
    {
        readonly ILog _log = LogManager.GetLogger(typeof(Installer));

        /// <summary>
        /// Set at the start of DoInstall and read by every other method, so those methods need
        /// DoInstall to have run on this instance first.
        /// </summary>
        private InstallerInfo _info;

        public delegate void WorkCompleteHandler(object sender, object info);
        public delegate void StatusMessageHandler(object sender, string msg);
        /// <summary>
        /// Both events are raised from the worker thread; WorkCompleteEvent carries the string done
        /// or error, StatusMessageEvent each status line.
        /// </summary>
        public event WorkCompleteHandler WorkCompleteEvent;
        public event StatusMessageHandler StatusMessageEvent;

        /// <summary>
        /// Remote path built by CreateTmpBesFolder, the home folder plus /tmpbesfolder, and read by
        /// CopyFilestoTmp.
        /// </summary>
        private string m_strTmpBesFolder;

        /// <summary>
        /// Only the su path is checked; with externals or without su this returns true without
        /// touching the host. The su client is closed whether or not the check passes.
        /// </summary>
        public bool TestLogin()
        {
            bool RunSuccess = true;
            // The Ubuntu flag comes from the host's OS name, matched case-insensitively.
            SshClient suClient = new SshClient(_info.HSI.Host, _info.Info.Username, _info.Info.Password, _info.Info.RootPassword, _info.HSI.OS.ToLower().Contains("ubuntu"));
           
            string ResponseString = "";

            List<string> errors = new List<string>();
            errors.Add("sorry");
            errors.Add("incorrect");
            errors.Add("denied");

            if (_info.Info.UseExternals == false)
            {
                if (_info.Info.UseSu == true)
                {
                    Log("Verifying su credentials....");

                    _log.Debug("SU option selected");

                    suClient.Connect();

                    _log.Debug("Testing Connection");
                    // The reply is lower-cased and searched for sorry, incorrect, denied or
                    // authentication failure, which mark a rejected su password; e.g. a reply
                    // containing Authentication failure fails the check.
                    ResponseString = suClient.TestSSHConnection();
                    _log.Debug("Response : " + ResponseString);

                    ResponseString = ResponseString.ToLower();

                    if (ResponseString.Contains("sorry") || ResponseString.Contains("incorrect") ||  ResponseString.Contains("denied") || ResponseString.Contains("authentication failure"))
                    {
                        Log("ERROR : The Password provided for the su login is incorrect.");
                        suClient.Close();
                        return false;
                    }

                    suClient.Close();
                }
            }
            _log.Debug("Leaving TestLogin");
            return RunSuccess;
        }

        /// <summary>
        /// Asks the remote shell to expand ~ and returns the result without newlines, e.g.
        /// /home/ops followed by a newline becomes /home/ops. It always connects with SshExec and
        /// the plain credentials, whatever UseExternals or UseSu say; an empty result is what
        /// CreateTmpBesFolder treats as failure.
        /// </summary>
        public string Homefolder()
        {
            _log.Debug("Entering Homefolder");

            string OutputString = "";
            string HomeFolderString = "";
            string CommandString = "";

            SshExec Ssh = new SshExec(_info.HSI.Host, _info.Info.Username, _info.Info.Password);

            CommandString = "echo ~";

            Ssh.Connect();

            OutputString = Ssh.RunCommand(CommandString);

            _log.Debug("Command " + CommandString + " returned : " + OutputString);

            HomeFolderString = OutputString.Replace("\n", "");

            _log.Debug("Returning : " + HomeFolderString);

            Ssh.Close();

            return (HomeFolderString);
        }

        /// <summary>
        /// Opens the transport for the current mode, sends cmd through updateSudoCmd and
        /// RunSshCommand, and closes the in-process clients afterwards. Exceptions from connecting
        /// or running become a status message and a false return.
        /// </summary>
        public bool RunCommand(string cmd)
        {
            _log.Debug("Entering RunCommand");

            bool RunSuccess = true;
            SshExec Ssh = new SshExec(_info.HSI.Host, _info.Info.Username, _info.Info.Password);

            // Built in every mode but only used by RunSshCommand when UseExternals is set.
            ExternalClient ec = new ExternalClient(_info.HSI.Host, _info.Info.Username, _info.Info.Password, "plink-bf", _info.Info.UseKeys);

            SshClient suClient = new SshClient(_info.HSI.Host, _info.Info.Username, _info.Info.Password, _info.Info.RootPassword, _info.HSI.OS.ToLower().Contains("ubuntu"));

            // Version must parse as an integer; the parse happens before the try, so a bad value
            // throws to the caller.
            int version = int.Parse(_info.Info.Version);

            try
            {
                if (_info.Info.UseExternals == false)
                {
                    if (_info.Info.UseSu == true)
                    {
                        suClient.Connect();
                        // In su mode RunSu is called once after connecting, before the command is
                        // sent.
                        suClient.RunSu();
                    }
                    else
                    {
                        Ssh.Connect();
                    }
                }

                // In direct mode RunSshCommand connects Ssh again itself before running the
                // command.
                RunSuccess = RunSshCommand(Ssh, ec, suClient, updateSudoCmd(cmd));

                if (RunSuccess == false)
                {
                    return false;
                }
            }
            catch(Exception ex)
            {
                Log(string.Format("Failure: {0}", ex.Message));
                _log.Error(string.Format("error in RunCommand on {0}", _info.HSI.Host), ex);
                return false;
            }
            finally
            {
                // Both clients are closed; only the one the mode needs was opened.
                if (_info.Info.UseExternals == false)
                {
                    Ssh.Close();
                    suClient.Close();
                }
            }
            _log.Debug("leaving RunCommand");
            return RunSuccess;
        }

        /// <summary>
        /// Creates &lt;home&gt;/tmpbesfolder and sets mode 777 on it, each as its own remote
        /// command; e.g. home /home/ops gives /home/ops/tmpbesfolder. A blank home folder stops
        /// before anything is created, and the path is stored only after both commands succeed.
        /// </summary>
        public bool CreateTmpBesFolder()
        {
            _log.Debug("Entering CreateTmpBesFolder");

            bool RunSuccess = true;

            string BesFolderPath = "";
            string TempHomeFolderString = "";
            string TempCommandString = "";

            TempHomeFolderString = this.Homefolder();

            if (TempHomeFolderString == "")
            {
                _log.Error("Function Homefolder() returned a Blank string. ");
                return false;
            }

            BesFolderPath = TempHomeFolderString + "/tmpbesfolder";

            _log.Debug("Temp folder will be created at " + BesFolderPath);

            TempCommandString = "mkdir " + BesFolderPath;

            _log.Debug("Command to create the Temp folder : " + TempCommandString);

            try
            {

                    RunSuccess = RunCommand(TempCommandString);

                    if (RunSuccess == false)
                    {
                        return false;
                    }

                    RunSuccess = RunCommand("chmod 777 " + BesFolderPath);

                    if (RunSuccess == false)
                    {
                        return false;
                    }
                

            }
            catch (Exception ex)
            {
                Log(string.Format("Failure: {0}", ex.Message));
                _log.Error(string.Format("error in CreateTmpBesFolder on {0}", _info.HSI.Host), ex);
                return false;
            }

            m_strTmpBesFolder = BesFolderPath;

            _log.Debug("leaving CreateTmpBesFolder");

            return (RunSuccess);
        }

        /// <summary>
        /// Moves everything in the folder made by CreateTmpBesFolder into /tmp with one mv, whose
        /// glob the remote shell expands; CreateTmpBesFolder must have succeeded first to set the
        /// path.
        /// </summary>
        public bool CopyFilestoTmp()
        {
            _log.Debug("entering CopyFilestoTmp");

            bool RunSuccess = true;
            string Commandtorun = "";

            Commandtorun = "mv " + m_strTmpBesFolder + "/* /tmp";

            RunSuccess = RunCommand(Commandtorun);

            if (RunSuccess == false)
            {
                return (false);
            }

            _log.Debug("leaving CopyFilestoTmp");

            return (RunSuccess);
        }

        public void OnWorkCompleteEvent(object info)
        {
            // With no subscriber the event is skipped and only logged.
            if (WorkCompleteEvent != null)
            {
                _log.Debug("throwing WorkCompleteEvent");
                WorkCompleteEvent(this, info);
            }
            else
            {
                _log.Debug("ignoring WorkCompleteEvent, no listeners");
            }
        }

        public void OnStatusMessageEvent(string msg)
        {
            if (StatusMessageEvent != null)
            {
                _log.Debug("throwing StatusMessageEvent");
                StatusMessageEvent(this, msg);
            }
            else
            {
                _log.Debug("ignoring StatusMessageEvent, no listeners");
            }
        }

        /// <summary>
        /// Returns at once; the install runs on a thread-pool thread and reports back only through
        /// the two events.
        /// </summary>
        public void DoWork(InstallerInfo info)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(DoInstall), info);
        }

        private void DoInstall(Object stateInformation)
        {
            // Every other method reads _info, so it is set before any other step.
            _info = (InstallerInfo)stateInformation;

            _log.Debug(string.Format("entering DoInstall on {0}", _info.HSI.Host));

            try
            {
                _log.Info(string.Format("starting install on {0}", _info.HSI.Host));
                Log("Initialising....");

                // Each failing step raises WorkCompleteEvent with error and returns, so later
                // steps never run on a host that failed an earlier one.
                if (TestLogin() == false)
                {
                    OnWorkCompleteEvent("error");
                    return;
                }

                // Opens /tmp to everyone before the copy, since every file is uploaded there and
                // later read by the install commands; the sticky bit stays, so no user can remove
                // another's files.
                if (RunCommand("chmod 1777 /tmp") == false)
                {
                    OnWorkCompleteEvent("error");
                    return;
                }

                Log("Copying Files");
                _log.Info(string.Format("copying files to {0}", _info.HSI.Host));

                if (TransferFiles() == false)
                {
                    OnWorkCompleteEvent("error");
                    return;
                }

                _log.Debug(string.Format("Transfer Files completed successfully on {0}", _info.HSI.Host));

                // An installed client with no reinstall request gets its agent stopped, its
                // masthead and relay settings replaced and the agent started again; every other
                // case, a reinstall included, goes through the full install.
                if (_info.Info.ReinstallClient == false && _info.HSI.ClientInstalled == true)
                {
                    _log.Debug(string.Format("both ReinstallClient & ClientInstalled flags set on {0}", _info.HSI.Host));
                    Log("Connecting to system with SSH.");
                    _log.Info(string.Format("connecting to system with SSH on {0}", _info.HSI.Host));

                    if (SshUpdateMasthead() == false)
                    {
                        OnWorkCompleteEvent("error");
                        return;
                    }

                    Log("Client Masthead Updated");
                    _log.Info(string.Format("client masthead updated on {0}", _info.HSI.Host));
                }
                else
                {
                    _log.Info("either ReinstallClient or CientInstalled flags not set");
                    Log("Connecting to system with SSH.");
                    _log.Info(string.Format("connecting to system with SSH on {0}", _info.HSI.Host));
                    if (Ssh() == false)
                    {
                        OnWorkCompleteEvent("error");
                        return;
                    }

                    // A new SshExec, connected only outside externals mode, and a new external
                    // client are handed to DetermineClientInstall; the host's ClientInstalled flag
                    // and Status, read right after, decide the final message.
                    SshExec sshExec = new SshExec(_info.HSI.Host, _info.Info.Username, _info.Info.Password);
                    if (_info.Info.UseExternals == false)
                    {
                        sshExec.Connect();
                    }
                    ExternalClient ec = new ExternalClient(_info.HSI.Host, _info.Info.Username, _info.Info.Password, "plink-bf", _info.Info.UseKeys);
                    OS os = new OS();
                    os.DetermineClientInstall(_info.Info.UseExternals, _info.HSI, ec, sshExec, GlobalInfo.DetectPlugins, _info.Info.DoSudo);
                    if (_info.HSI.ClientInstalled == false)
                    {
                        Log(_info.HSI.Status + ", please check log.");
                        _log.Info(string.Format("Could not verify client installation, check log file", _info.HSI.Host));
                    }
                    else
                    {
                        Log(_info.HSI.Status);
                        _log.Info(string.Format("client installed on {0}", _info.HSI.Host));
                    }
                }

                // done is sent even when the client could not be confirmed; only a failed step or
                // an exception sends error.
                OnWorkCompleteEvent("done");
            }
            catch (Exception ex)
            {
                // Any exception not handled inside a step also ends the host with error.
                _log.Error("error in DoInstall", ex);
                Log(string.Format("Failure: {0}", ex.Message));
                OnWorkCompleteEvent("error");
            }
            _log.Debug("exiting DoInstall");
        }

        /// <summary>
        /// With DoSudo set, prefixes sudo -S, which reads the password from standard input, and
        /// wraps the quoted password in %$pwdbegin$% and %$pwdend$% so logs can hide it; e.g.
        /// password pw and cmd ls become echo %$pwdbegin$%'pw'%$pwdend$% | sudo -S ls. Without
        /// DoSudo the command comes back unchanged.
        /// </summary>
        private string updateSudoCmd(string cmd)
        {
            if (_info.Info.DoSudo == true)
            {
                _log.Debug("DoSudo set");
                cmd = string.Format("echo %$pwdbegin$%{0}%$pwdend$% | sudo -S {1}", QuoteForShell(_info.Info.Password), cmd);
            }
            return cmd;
        }

        /// <summary>
        /// Wraps the value in single quotes and turns each embedded quote into '\'' so the shell
        /// sees one literal word; e.g. it's becomes 'it'\''s', and null becomes ''.
        /// </summary>
        private static string QuoteForShell(string value)
        {
            return "'" + (value ?? "").Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Logs the masked form and sends the unmasked one through the external client, the su
        /// session or the direct client, as the settings pick; in su mode the caller must have
        /// connected the session already. Non-empty output and error text are logged as status
        /// lines. It returns true unless it throws, so failures reach callers as exceptions, which
        /// their catch blocks turn into false.
        /// </summary>
        private bool RunSshCommand(SshExec client, ExternalClient extClient, SshClient sshClient, string cmd)
        {
            _log.Debug(string.Format("entering RunSshCommand on {0}", _info.HSI.Host));

            try
            {
                string ret = "";
                string err = "";
                List<string> cmds = MaskPassword(cmd);
                // Element 0 has the password replaced by X characters, so the secret never reaches
                // the status line or the log.
                Log(string.Format("Executing: {0}", cmds[0]));
                _log.Info(string.Format("executing {0} on {1}", cmds[0], _info.HSI.Host));

                if (_info.Info.UseExternals == true)
                {
                    _log.Debug("use externals flag is set");
                    
                    extClient.RunCommand(cmds[1], ref ret, ref err);
                }
                else
                {
                    _log.Debug("use externals flag is not set");
                    
                    if (_info.Info.UseSu == true)
                    {
                        _log.Debug("use su flag is set");
                        
                        sshClient.RunCommand(cmds[1], ref ret, ref err);
                    }
                    else
                    {
                        client.Connect();
                        client.RunCommand(cmds[1], ref ret, ref err);
                    }
                }

                if (ret.Length != 0)
                {
                    Log(ret);
                    _log.Info(string.Format("{0}:{1}", _info.HSI.Host, ret));
                }

                if (err.Length != 0)
                {
                    Log(err);
                    _log.Info(string.Format("{0}:{1}", _info.HSI.Host, err));
                }
            }
            catch (Exception ex)
            {
                _log.Error("error in RunSshCommand", ex);
                throw;
            }
            _log.Debug("exiting RunSshCommand");
            return true;
        }

        /// <summary>
        /// Returns two strings: index 0 for display, with each marked password replaced by X
        /// characters, and index 1 for execution, with the markers removed and the password kept.
        /// Input without a complete marker pair is returned twice unchanged. E.g. echo
        /// %$pwdbegin$%'pw'%$pwdend$% | sudo -S ls gives echo XXXX | sudo -S ls and echo 'pw' |
        /// sudo -S ls; the four X cover the quotes too.
        /// </summary>
        private static List<string> MaskPassword(string input)
        {
            List<string> cmds = new List<string>(2);

            // if doesn't have leading tag, return input as is
            if (!input.Contains("%$pwdbegin$%"))
            {
                cmds.Add(input);
                cmds.Add(input);
                return cmds;
            }

            // match pattern
            Regex exp = new Regex(@"%\$pwdbegin\$%(.*?)%\$pwdend\$%");
            // The lazy group stops at the nearest end marker and . does not cross a newline, so
            // each line's pair matches on its own.
            Match match = exp.Match(input);
            if (!match.Success)
            {
                cmds.Add(input);
                cmds.Add(input);
                return cmds;
            }

            // replace with mask value
            string mask = GlobalInfo.MaskPassword(match.Groups[1].Value);
            cmds.Add(exp.Replace(input, mask));
            cmds.Add(exp.Replace(input, m => m.Groups[1].Value));
            return cmds;
        }

        /// <summary>
        /// Refreshes an installed client: stops the agent, moves the uploaded masthead into
        /// /etc/opt/BESClient on non-osx hosts, imports relay settings if any, then starts the
        /// agent again. All steps use the clients opened at the top, and the first step that throws
        /// ends the method with false. InstallerConfig needs Stops and Startups entries for the
        /// host's OS, and Agents needs a version key.
        /// </summary>
        private bool SshUpdateMasthead()
        {
            _log.Debug(string.Format("entering SshUpdateMasthead on {0}", _info.HSI.Host));

            SshExec client = new SshExec(_info.HSI.Host, _info.Info.Username, _info.Info.Password);
            ExternalClient extClient = new ExternalClient(_info.HSI.Host, _info.Info.Username, _info.Info.Password, "plink-bf", _info.Info.UseKeys);
            SshClient suClient = new SshClient(_info.HSI.Host, _info.Info.Username, _info.Info.Password, _info.Info.RootPassword, _info.HSI.OS.ToLower().Contains("ubuntu"));
            
            int version = int.Parse(_info.Info.Version);

            try
            {
                if (_info.Info.UseExternals == false)
                {
                    if (_info.Info.UseSu == true)
                    {
                        suClient.Connect();
                        suClient.RunSu();
                    }
                    else
                    {
                        client.Connect();
                    }
                }

                string cmd;

                // On osx the stop command is formatted with the quoted password in its mask markers,
                // elsewhere with the agent version; version 80 and later use the Cmd80 template, and
                // the non-osx Cmd80 is used without formatting.
                if (_info.HSI.OS.StartsWith("osx"))
                {
                    string password = string.Format("%$pwdbegin$%{0}%$pwdend$%", QuoteForShell(_info.Info.Password));
                    cmd = version < 80 ? string.Format(_info.Info.InstallerConfig.Stops[_info.HSI.OS].CommandLine, password) :
                                         string.Format(_info.Info.InstallerConfig.Stops[_info.HSI.OS].Cmd80, password);
                }
                else
                {
                    cmd = version < 80 ? string.Format(_info.Info.InstallerConfig.Stops[_info.HSI.OS].CommandLine, _info.Info.Agents["version"]) :
                                         _info.Info.InstallerConfig.Stops[_info.HSI.OS].Cmd80;
                }
                if (RunSshCommand(client, extClient, suClient, updateSudoCmd(cmd)) == false) return false;
                if (!_info.HSI.OS.StartsWith("osx"))
                {
                    // -p lets mkdir succeed when the folder already exists; the mv then replaces
                    // the masthead that TransferFiles uploaded to /tmp.
                    if (RunSshCommand(client, extClient, suClient, updateSudoCmd("mkdir -p /etc/opt/BESClient")) == false) return false;
                    if (RunSshCommand(client, extClient, suClient, updateSudoCmd("mv /tmp/actionsite.afxm /etc/opt/BESClient/actionsite.afxm")) == false) return false;
                }

                // Relay settings are optional; null or empty skips the import.
                if (_info.Info.RelaySettings != null && _info.Info.RelaySettings.Count != 0)
                {
                    _log.Debug("relay settings exist");
                    if (ImportRelaySettings(client, extClient, suClient) == false) return false;
                }
                else
                {
                    _log.Debug("relay settings do not exist");
                }

                // The startup template is formatted with the agent version in both kinds; e.g.
                // version 81 picks Cmd80.
                string str = version < 80 ? _info.Info.InstallerConfig.Startups[_info.HSI.OS].CommandLine :
                                            _info.Info.InstallerConfig.Startups[_info.HSI.OS].Cmd80;

                cmd = string.Format(str, _info.Info.Agents["version"]);

                if (RunSshCommand(client, extClient, suClient, updateSudoCmd(cmd )) == false) return false;

            }
            catch (Exception ex)
            {
                Log(string.Format("Failure: {0}", ex.Message));
                _log.Error(string.Format("error in SshUpdateMasthead on {0}", _info.HSI.Host), ex);
                return false;
            }
            finally
            {
                if (_info.Info.UseExternals == false)
                {
                    client.Close();
                }
            }
            _log.Debug(string.Format("exiting SshUpdateMasthead on {0}", _info.HSI.Host));
            return true;
        }

        /// <summary>
        /// Full install: runs the OS-specific install template formatted with the agent package
        /// name from Agents[OS], then the same masthead, relay and startup steps as
        /// SshUpdateMasthead. A version below 80, e.g. 72, selects the CommandLine templates, and
        /// 80 or above selects Cmd80.
        /// </summary>
        private bool Ssh()
        {
            _log.Debug(string.Format("entering Ssh on {0}", _info.HSI.Host));
            SshExec client = new SshExec(_info.HSI.Host, _info.Info.Username, _info.Info.Password);
            ExternalClient extClient = new ExternalClient(_info.HSI.Host, _info.Info.Username, _info.Info.Password, "plink-bf", _info.Info.UseKeys);
            SshClient suClient = new SshClient(_info.HSI.Host, _info.Info.Username, _info.Info.Password, _info.Info.RootPassword, _info.HSI.OS.ToLower().Contains("ubuntu"));
            
            int version = int.Parse(_info.Info.Version);

            try
            {
                if (_info.Info.UseExternals == false)
                {
                    if (_info.Info.UseSu == true)
                    {
                        suClient.Connect();
                        suClient.RunSu();
                    }
                    else
                    {
                        client.Connect();
                    }
                }
                
                string cmd = version < 80 ? _info.Info.InstallerConfig.Installs[_info.HSI.OS].CommandLine :
                                            _info.Info.InstallerConfig.Installs[_info.HSI.OS].Cmd80;

                // The {0} placeholder receives the agent package name, the same name TransferFiles
                // used under /tmp.
                cmd = string.Format(cmd, _info.Info.Agents[_info.HSI.OS]);

                if (RunSshCommand(client, extClient, suClient, updateSudoCmd(cmd)) == false) return false;
                
                if (!_info.HSI.OS.StartsWith("osx"))
                {
                    _log.Debug(string.Format("os is not osx on {0}", _info.HSI.Host));

                    if (RunSshCommand(client, extClient, suClient, updateSudoCmd("mkdir -p /etc/opt/BESClient")) == false) return false;
                    if (RunSshCommand(client, extClient, suClient, updateSudoCmd("mv /tmp/actionsite.afxm /etc/opt/BESClient/actionsite.afxm")) == false) return false;
                }

                if (_info.Info.RelaySettings != null && _info.Info.RelaySettings.Count != 0)
                {
                    _log.Debug("Relay Settings exist");
                    
                    if (ImportRelaySettings(client, extClient, suClient) == false) return false;
                }
                else
                {
                    _log.Debug("Relay Settings do not exist");
                }

                string str = version < 80 ? _info.Info.InstallerConfig.Startups[_info.HSI.OS].CommandLine :
                                            _info.Info.InstallerConfig.Startups[_info.HSI.OS].Cmd80;

                cmd = string.Format(str, _info.Info.Agents["version"]);

                if (RunSshCommand(client, extClient, suClient,  updateSudoCmd(cmd)) == false) return false;

            }
            catch (Exception ex)
            {
                Log(string.Format("Failure: {0}", ex.Message));
                _log.Error("failure in Ssh", ex);
                return false;
            }
            finally
            {
                // Both in-process clients are closed here in every mode, including externals mode,
                // where neither was opened.
                client.Close();
                suClient.Close();
            }

            _log.Debug(string.Format("exiting Ssh on {0}", _info.HSI.Host));
            return true;
        }

        /// <summary>
        /// Appends three lines per setting to /var/opt/BESClient/besclient.config.default: a
        /// section header ending with the key, a value line and a fixed effective-date line. Keys
        /// and values are shell-quoted; with DoSudo each line runs as root through sudo -S su -c
        /// with its own password markers, so these lines do not go through updateSudoCmd. All lines
        /// are sent as one newline-joined command, e.g. two settings give six lines.
        /// </summary>
        private bool ImportRelaySettings(SshExec client, ExternalClient extClient, SshClient suClient)
        {
            _log.Debug(string.Format("entering ImportRelaySettings on {0}", _info.HSI.Host));

            List<string> cmds = new List<string>();
            foreach (string k in _info.Info.RelaySettings.Keys)
            {
                if (_info.Info.DoSudo == true)
                {
                    // The inner echo is quoted once more so su -c receives it as a single
                    // argument.
                    cmds.Add(string.Format("echo %$pwdbegin$%{1}%$pwdend$% | sudo -S su -c {0}", QuoteForShell(string.Format("echo \"[Software\\\\BigFix\\\\EnterpriseClient\\\\Settings\\\\Client\\\\\"{0}\"]\" >> /var/opt/BESClient/besclient.config.default;", QuoteForShell(k))), QuoteForShell(_info.Info.Password)));
                    cmds.Add(string.Format("echo %$pwdbegin$%{1}%$pwdend$% | sudo -S su -c {0}", QuoteForShell(string.Format("echo \"value = \"{0} >> /var/opt/BESClient/besclient.config.default;", QuoteForShell(_info.Info.RelaySettings[k]))), QuoteForShell(_info.Info.Password)));
                    cmds.Add(string.Format("echo %$pwdbegin$%{0}%$pwdend$% | sudo -S su -c 'echo \"effective date = 05 May 2006 16:50:36 gmt\" >> /var/opt/BESClient/besclient.config.default;'", QuoteForShell(_info.Info.Password)));
                }
                else
                {
                    cmds.Add(string.Format("echo \"[Software\\\\BigFix\\\\EnterpriseClient\\\\Settings\\\\Client\\\\\"{0}\"]\" >> /var/opt/BESClient/besclient.config.default;", QuoteForShell(k)));
                    cmds.Add(string.Format("echo \"value = \"{0} >> /var/opt/BESClient/besclient.config.default;", QuoteForShell(_info.Info.RelaySettings[k])));
                    cmds.Add("echo \"effective date = 05 May 2006 16:50:36 gmt\" >> /var/opt/BESClient/besclient.config.default;");
                }
            }

            // Each line carries its own password markers, and MaskPassword replaces each pair.
            string cmd = string.Join("\n", cmds.ToArray());

            bool rc = RunSshCommand(client, extClient, suClient, cmd);

            _log.Debug(string.Format("exiting ImportRelaySettings on {0}", _info.HSI.Host));
            return rc;
        }

        /// <summary>
        /// Uploads what the remote commands read from /tmp: on osx the install script and, with
        /// relay settings, a key=value settings file; the agent package when it is missing or a
        /// reinstall was asked for; the masthead in every case; and an admin file on hosts whose OS
        /// starts with sol. Copies go through the external client in externals mode, otherwise
        /// through Scp, and any exception returns false after a status message.
        /// </summary>
        private bool TransferFiles()
        {
            _log.Debug(string.Format("entering TransferFiles on {0}", _info.HSI.Host));

            ExternalClient extClient = new ExternalClient(_info.HSI.Host, _info.Info.Username, _info.Info.Password, "pscp-bf", _info.Info.UseKeys);
            Scp client = new Scp(_info.HSI.Host, _info.Info.Username, _info.Info.Password);

            try
            {
                if (_info.Info.UseExternals == false)
                {
                    client.Connect();
                }

                // Only an OS string exactly equal to osx takes this branch, while the other
                // methods test StartsWith.
                if (_info.HSI.OS == "osx")
                {
                    string file = "InstallBESAgent.sh";
                    Log("Copying InstallBESAgent.sh");
                    _log.Debug(string.Format("Copying {1} on {0}", _info.HSI.Host, file));

                    if (_info.Info.UseExternals == true)
                    {
                        _log.Debug("UseExternals is set");
                        
                        extClient.Put(file, "/tmp/InstallBESAgent.sh");
                    }
                    else
                    {
                        _log.Debug("UseExternals is not set");
                        
                        client.Put(file, "/tmp/InstallBESAgent.sh");
                    }

                    if (_info.Info.RelaySettings != null && _info.Info.RelaySettings.Count != 0)
                    {
                        // Local temp file named with a fresh GUID so parallel hosts never share
                        // one; it is deleted after the upload.
                        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".cfg");
                        System.IO.StreamWriter unixRelaySettingsFile = new System.IO.StreamWriter(path);

                        foreach (string k in _info.Info.RelaySettings.Keys)
                        {
                            // Each setting becomes one key=value line.
                            unixRelaySettingsFile.WriteLine("{0}={1}", k, _info.Info.RelaySettings[k]);
                        }

                        unixRelaySettingsFile.Close();
                        
                        if (_info.Info.UseExternals == true)
                        {
                            extClient.Put(path, "/tmp/clientsettings.cfg");
                        }
                        else
                        {
                            client.Put(path, "/tmp/clientsettings.cfg");
                        }
                        System.IO.File.Delete(path);
                    }
                }

                // E.g. ClientInstalled true with ReinstallClient false skips the package, matching
                // the masthead-only path in DoInstall.
                if ((_info.HSI.ClientInstalled == false) || (_info.HSI.ClientInstalled == true && _info.Info.ReinstallClient == true))
                {
                    
                        Log(string.Format("Copying {0}", _info.Info.Agents[_info.HSI.OS]));
                        _log.Debug(string.Format("Copying {0} to {1}", _info.Info.Agents[_info.HSI.OS], _info.HSI.Host));

                        if (_info.Info.UseExternals)
                        {
                            // The local package name is reused as the remote file name under /tmp.
                            extClient.Put(_info.Info.Agents[_info.HSI.OS], string.Format("/tmp/{0}", _info.Info.Agents[_info.HSI.OS]));
                        }
                        else
                        {
                            if (!client.Connected)
                            {
                                client.Connect();
                            }
                            client.Put(_info.Info.Agents[_info.HSI.OS], string.Format("/tmp/{0}", _info.Info.Agents[_info.HSI.OS]));
                        }

                }

                Log("Copying Masthead file");
                _log.Debug(string.Format("Copying Masthead file to {0}", _info.HSI.Host));

                if (_info.Info.UseExternals)
                {
                    extClient.Put(_info.Info.MastheadPath, "/tmp/actionsite.afxm");
                }
                else
                {
                    client.Connect();
                    client.Put(_info.Info.MastheadPath, "/tmp/actionsite.afxm");
                }

                if (_info.HSI.OS.StartsWith("sol"))
                {
                    _log.Debug(string.Format("Copying solaris admin file to {0}", _info.HSI.Host));

                    if (_info.Info.UseExternals == true)
                    {
                        extClient.Put("solaris_admin_file.txt", "/tmp/solaris_admin_file");
                    }
                    else
                    {
                        client.Put("solaris_admin_file.txt", "/tmp/solaris_admin_file");
                    }
                }
            }
            catch (Exception ex)
            {
                Log(string.Format("Failure: {0}", ex.Message));
                _log.Error("Error in TransferFiles", ex);
                return false;
            }
            finally
            {
                // Scp is closed only in the mode where it could have been connected.
                if (_info.Info.UseExternals == false)
                {
                    client.Close();
                }
            }

            _log.Debug(string.Format("exiting TransferFiles on {0}", _info.HSI.Host));
            return true;
        }

        /// <summary>
        /// Every status line goes both to the host's status and to StatusMessageEvent subscribers.
        /// </summary>
        private void Log(string msg)
        {
            _info.HSI.SetStatus(msg);
            OnStatusMessageEvent(msg);
        }
    }
}
