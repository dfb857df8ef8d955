// Stand-in for the SharpSSH library's Scp (Tamir.SharpSsh), handing on to SSH.NET's ScpClient.
// Remote paths are quoted for the shell-based scp of Unix hosts.
namespace Tamir.SharpSsh
{
	using System.IO;
	using Renci.SshNet;

	public class Scp : SshBase
	{
		public Scp(string host, string user, string password)
			: base(new ScpClient(host, 22, user, password, RemotePathTransformation.ShellQuote))
		{
		}

		public void Put(string localPath, string remotePath)
		{
			((ScpClient)Client).Upload(new FileInfo(localPath), remotePath);
		}
	}
}
