using System;
using System.Text.RegularExpressions;
using Renci.SshNet;
using log4net;

namespace BESNIXClientInstaller.components.installer {
    /// <summary>
    /// The su mode: an interactive shell over SSH as the login user, switched to root with su,
    /// where each command runs. Every wait for the host lasts at most ReadResponseTimeout
    /// milliseconds.
    /// </summary>
    public class SshClient
    {
        readonly ILog _log = LogManager.GetLogger(typeof(SshClient));

        // Sent as BESNIXDONE''MARK, so that only the output matches, never the echoed line.
        private static readonly Regex Done = new Regex("BESNIXDONEMARK\r?\n");
        private static readonly Regex Prompt = new Regex("[$#%>] $");

        private readonly Renci.SshNet.SshClient _client;
        private readonly string _password;
        private readonly string _rootPassword;
        private readonly bool _isUbuntu;
        private ShellStream _shell;

        public SshClient(string host, string username, string password, string rootPassword, bool isUbuntu)
        {
            _client = new Renci.SshNet.SshClient(host, 22, username, password);
            _password = password;
            _rootPassword = rootPassword;
            _isUbuntu = isUbuntu;
        }

        private TimeSpan Timeout
        {
            get { return TimeSpan.FromMilliseconds(GlobalInfo.ReadResponseTimeout); }
        }

        public void Connect()
        {
            if (_shell != null)
            {
                return;
            }
            _log.Debug(string.Format("opening a shell on {0}", _client.ConnectionInfo.Host));
            _client.Connect();
            _shell = _client.CreateShellStream("dumb", 200, 24, 800, 600, 65536);
            Send("");
        }

        /// <summary>
        /// Connects and tries the switch to root; returns what the host answered.
        /// </summary>
        public string TestSSHConnection()
        {
            Connect();
            return RunSu();
        }

        /// <summary>
        /// su - with the root password, or on Ubuntu, where root has no password, sudo su - with
        /// the login password. Then the root shell stops echoing and prompting.
        /// </summary>
        public string RunSu()
        {
            _log.Debug("switching to root");
            _shell.WriteLine(_isUbuntu ? "sudo su -" : "su -");
            string answer = _shell.Expect(new Regex("assword"), Timeout) ?? _shell.Read();
            _shell.WriteLine(_isUbuntu ? _password : _rootPassword);
            // su drops what is typed before its shell is ready, so its prompt comes first.
            answer += _shell.Expect(Prompt, Timeout) ?? _shell.Read();
            answer += Send("stty -echo; PS1=''; PS2=''");
            _log.Debug(string.Format("su answered:{0}", answer));
            return answer;
        }

        /// <summary>
        /// Runs one command in the shell; its output comes back in stdOut (the shell joins
        /// standard error to it).
        /// </summary>
        public void RunCommand(string cmd, ref string stdOut, ref string stdErr)
        {
            stdOut = Send(cmd).Replace("\r\n", "\n");
        }

        /// <summary>
        /// Sends a line, then an echo of the end mark, and reads up to that mark.
        /// </summary>
        private string Send(string line)
        {
            _shell.WriteLine(line);
            _shell.WriteLine("echo BESNIXDONE''MARK");
            string text = _shell.Expect(Done, Timeout);
            if (text == null)
            {
                _log.Error("no answer from the host in time");
                return _shell.Read();
            }
            return Done.Replace(text, "");
        }

        public void Close()
        {
            if (_shell != null)
            {
                _shell.Dispose();
                _shell = null;
            }
            if (_client.IsConnected)
            {
                _client.Disconnect();
            }
        }
    }
}
