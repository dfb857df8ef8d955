/*
 * Holds one host's detection state. OS reads "processing..." until it is set, and SetStatus both
 * appends to the Messages history and makes the message the current Status, which stays null until
 * the first call.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace PluginBase
{
	public class HostStatusInfo
	{
		private readonly ILog _log = LogManager.GetLogger(typeof(HostStatusInfo));

		public HostStatusInfo(string host)
		{
			Host = host;
			OS = "processing...";
			Messages = new List<string>();
			_log.Debug(String.Format("setting Host:{0}", host));
		}

		public string Host { get; set; }
		public string OS { get; set; }
		public string Status { get; set; }
		public List<string> Messages { get; set; }
		public bool ClientInstalled { get; set; }

		public void SetStatus(string msg)
		{
			_log.Debug("entering SetStatus");
			Messages.Add(msg);
			Status = msg;
			_log.Debug(String.Format("setting status:{0}", msg));
		}
	}
}
