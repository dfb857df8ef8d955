// Stand-in for the SharpSSH library's SshExec (Tamir.SharpSsh), handing on to SSH.NET's SshClient.
namespace Tamir.SharpSsh
{
	using Renci.SshNet;

	public class SshExec : SshBase
	{
		public SshExec(string host, string user, string password)
			: base(new SshClient(host, 22, user, password))
		{
		}

		/// <summary>
		/// The command's standard output exactly as the host sent it, trailing newline kept.
		/// </summary>
		public string RunCommand(string cmd)
		{
			return ((SshClient)Client).RunCommand(cmd).Result;
		}

		/// <summary>
		/// Returns the command's exit status, -1 when the host gave none.
		/// </summary>
		public int RunCommand(string cmd, ref string stdOut, ref string stdErr)
		{
			SshCommand command = ((SshClient)Client).RunCommand(cmd);
			stdOut = command.Result;
			stdErr = command.Error;
			return command.ExitStatus ?? -1;
		}
	}
}
