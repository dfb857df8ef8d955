/*
 * Runs an external program with a list of already-quoted arguments and collects what it prints.
 * Execute joins the arguments with spaces and starts the process with stdout and stderr
 * redirected. The two DataReceived handlers append each line to _output or _errors. After the
 * process exits, the stdout lines are returned joined by "\n", and the stderr lines stay readable
 * through Errors and ContainsError. Arguments starting with "-pw " are masked in every log line.
 */
using System.Collections.Generic;

namespace PluginBase
{
	using System;
	using System.Diagnostics;
	using log4net;

	public class ExecuteProcess
	{
		private readonly ILog _log = LogManager.GetLogger(typeof(ExecuteProcess));

		public ExecuteProcess(string t, List<string> args)
		{
			Target = t;
			Arguments = args;
			_log.Debug(String.Format("setting Target:{0}", t));
			_log.Debug(String.Format("setting Arguments:{0}", MaskPassword(args)));
			_output = new List<string>();
			_errors = new List<string>();
		}

		private static List<string> MaskPassword(List<string> args)
		{
			var result = new List<string>();
			foreach (var value in args)
			{
				// Matches the whole "-pw <password>" entry that ExternalClient builds as one item,
				// so the password does not appear in the log.
				result.Add(value.ToLower().StartsWith("-pw ") ? "-pw XXXXXX" : value);
			}
			return result;
		}

		public string Target { get; set; }
		public List<string> Arguments { get; set; }

		#region ErrorFlags

		private readonly List<string> _errors;
		public string[] Errors { get { return _errors.ToArray(); } }
		public bool ContainsError { get { return _errors.Count > 0; } }

		#endregion

		/// <summary>
		/// Neither list is cleared, so a second Execute on the same instance would add its lines to
		/// those of the first run.
		/// </summary>
		private readonly List<string> _output;

		public string Execute()
		{
			_log.Debug("entering Execute");

			// Arguments are joined as they are, so each entry must already carry its own quotes.
			Process p = new Process
				{
					StartInfo =
						{
							RedirectStandardOutput = true,
							RedirectStandardError = true,
							RedirectStandardInput = true,
							FileName = Target,
							Arguments = String.Join(" ", Arguments.ToArray()),
							UseShellExecute = false,
							CreateNoWindow = true
						}
				};
			p.OutputDataReceived += OutputDataReceived;
			p.ErrorDataReceived += ErrorDataReceived;
			_log.Debug(String.Format("running {0} {1}", Target, String.Join(" ", MaskPassword(Arguments).ToArray())));
			p.Start();
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
			// Once asynchronous reading has begun, WaitForExit() with no timeout also waits for
			// both streams to reach their end, so every line is in the lists before the join.
			p.WaitForExit();
			p.Close();
			string output = String.Join("\n", _output.ToArray());
			_log.Debug(String.Format("Execute returns {0}", output));

			_log.Debug("exiting Execute");

			return output;
		}

		private void ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			// A null Data marks the end of the stream and is skipped.
			if (e.Data != null)
			{
				_errors.Add(e.Data);
			}
		}

		private void OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (e.Data != null)
			{
				_output.Add(e.Data);
			}
		}
	}
}
