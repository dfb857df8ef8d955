/*
 * Drives an external command-line tool against one host and user, logging in with a password or
 * with an agent. Put and both RunCommand overloads build the same leading arguments: the login
 * option, "-batch", then the targets. Each user-supplied value is quoted with QuoteArgument and
 * the list is handed to a fresh ExecuteProcess. Stderr lines are logged as errors and not thrown.
 * Put discards the output, the first RunCommand returns stdout, and the ref overload also hands
 * back stderr.
 */
using System;
using System.Collections.Generic;
using System.Text;
using log4net;

namespace PluginBase
{
	public class ExternalClient
	{
		private readonly ILog _log = LogManager.GetLogger(typeof(ExternalClient));
		private readonly string _executable;
		private readonly string _host;
		private readonly string _password;
		private readonly string _username;
		private readonly bool _useKeys;

		public ExternalClient(string host, string username, string password, string executable, bool useKeys)
		{
			_host = host;
			_username = username;
			_password = password;
			_executable = executable;
			_useKeys = useKeys;
			_log.Debug(String.Format("setting Host:{0}", host));
			_log.Debug(String.Format("setting Username:{0}", username));
			// Only the length is logged, and a null password throws here.
			_log.Debug(String.Format("setting Password:{0}", new string('X', password.Length)));
			_log.Debug(String.Format("setting Executable:{0}", executable));
		}

		public bool getUseKeys()
		{
			return _useKeys;
		}

		public string getHost()
		{
			return _host;
		}

		public string getUsername()
		{
			return _username;
		}
		public string getPassword()
		{
			return _password;
		}

		/// <summary>
		/// Wraps a value in double quotes so the Windows command-line parser reads it back
		/// unchanged. Backslashes are literal except before a quote; there they are doubled and one
		/// more is added to escape the quote, and trailing backslashes are doubled before the
		/// closing quote. For example, C:\dir\ becomes "C:\dir\\" and a\"b becomes "a\\\"b".
		/// </summary>
		private static string QuoteArgument(string value)
		{
			var sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in value)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				// The held-back backslashes are written now: doubled plus one if a quote follows,
				// so the quote stays literal, and unchanged otherwise.
				sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
				backslashes = 0;
				sb.Append(c);
			}
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}

		public void Put(string fromFilePath, string toFilePath)
		{
			_log.Debug("entering Put");

			// The password and its "-pw " flag form one entry, so the masking in ExecuteProcess
			// hides it; the target takes the user@host:path form.
			var args = new List<string> { _useKeys ? "-agent" : String.Format("-pw {0}", QuoteArgument(_password)), "-batch", QuoteArgument(fromFilePath), QuoteArgument(String.Format("{0}@{1}:{2}", _username, _host, toFilePath)) };
			var process = new ExecuteProcess(_executable, args);
			// The returned stdout is dropped, so failures show only in the error log.
			process.Execute();

			if (process.ContainsError)
			{

				_log.Error(String.Format("error in Put:{0}", String.Join("\n", process.Errors)));
			}
			_log.Debug("exiting Put");
		}

		public string RunCommand(string arguments)
		{
			_log.Debug("entering RunCommand");

			// The remote command goes as one quoted argument, so its own quotes reach the host;
			// -batch keeps the tool from prompting, as in Put.
			var args = new List<string> { _useKeys ? "-agent" : String.Format("-pw {0}", QuoteArgument(_password)), "-batch", QuoteArgument(String.Format("{0}@{1}", _username, _host)), QuoteArgument(arguments) };
			var process = new ExecuteProcess(_executable, args);
			string output = process.Execute();

			// Only stdout is returned; stderr output, harmless warnings included, is logged.
			if (process.ContainsError)
			{
				_log.Error(String.Format("error in RunCommand:{0}", String.Join("\n", process.Errors)));
			}

			_log.Debug("exiting RunCommand");

			return output;
		}

		/// <summary>
		/// stdOut gets the command's standard output and stdErr its error text, if there is any.
		/// </summary>
		public void RunCommand(string arguments, ref string stdOut, ref string stdErr)
		{
			_log.Debug("entering RunCommand");

			var args = new List<string> { _useKeys ? "-agent" : String.Format("-pw {0}", QuoteArgument(_password)), "-batch", QuoteArgument(String.Format("{0}@{1}", _username, _host)), QuoteArgument(arguments) };
			var process = new ExecuteProcess(_executable, args);
			stdOut = process.Execute();

			if (process.ContainsError)
			{
				_log.Error(String.Format("error in RunCommand:{0}", String.Join("\n", process.Errors)));
				// stdErr keeps the value the caller passed in when no stderr lines arrived.
				stdErr = String.Join("\n", process.Errors);
			}

			_log.Debug("exiting RunCommand");
		}
	}
}
