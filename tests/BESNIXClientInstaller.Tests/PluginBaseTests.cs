/*
 * Calls the PluginBase helpers directly: ExternalClient runs commands and copies files through
 * plink-bf and pscp-bf against the test host, ExecuteProcess runs a shell, and CheckSum hashes
 * bytes, streams and files. The constructor resets the host with the machine's own uname and makes
 * the test folder current, so relative names like put.txt and abc.txt resolve there.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using PluginBase;
using Xunit;

namespace BESNIXClientInstaller.Tests
{
	public class PluginBaseTests
	{
		public PluginBaseTests()
		{
			TestHost.Reset(null);
		}

		[Fact]
		public void ExternalClientRunsCommandsAndPutsFilesThroughPlink()
		{
			ExternalClient plink = new ExternalClient(TestHost.Host, TestHost.User, TestHost.Password, "plink-bf", false);
			// This RunCommand overload returns standard output only; the text written to stderr is
			// not part of the result.
			Assert.Equal("bfuser", plink.RunCommand("id -un; echo warning >&2"));

			string stdOut = null, stdErr = null;
			plink.RunCommand("echo out; echo problem >&2", ref stdOut, ref stdErr);
			Assert.Equal("out", stdOut);
			Assert.Equal("problem", stdErr);

			// A host whose key is not known yet fails at once instead of waiting for an answer.
			ExternalClient unknown = new ExternalClient("127.1", TestHost.User, TestHost.Password, "plink-bf", false);
			// Wait gives up after 30 seconds and returns false, so the assert fails if the call
			// hangs.
			Assert.True(Task.Run(() => unknown.RunCommand("id -un")).Wait(30000));

			File.WriteAllText("put.txt", "payload");
			new ExternalClient(TestHost.Host, TestHost.User, TestHost.Password, "pscp-bf", false).Put("put.txt", "/tmp/put.txt");
			Assert.Equal("payload", File.ReadAllText(TestHost.Root + "/tmp/put.txt"));
		}

		[Fact]
		public void ExecuteProcessJoinsOutputLinesAndKeepsErrorsApart()
		{
			ExecuteProcess process = new ExecuteProcess("/bin/sh", new List<string> { "-c", "'echo one; echo two; echo bad >&2'" });
			// Output lines are joined with "\n" and carry no trailing newline, while stderr lines
			// go to Errors.
			Assert.Equal("one\ntwo", process.Execute());
			Assert.True(process.ContainsError);
			Assert.Equal(new[] { "bad" }, process.Errors);
		}

		[Fact]
		public void CheckSumGivesUppercaseDigestsAndReportsFailuresAsText()
		{
			const string abcSha1 = "A9993E364706816ABA3E25717850C26C9CD0D89D";
			byte[] abc = Encoding.ASCII.GetBytes("abc");
			File.WriteAllBytes("abc.txt", abc);

			Assert.Equal(abcSha1, CheckSum.SHA1Hash(abc));
			Assert.Equal(abcSha1, CheckSum.SHA1Hash(new MemoryStream(abc)));
			Assert.Equal(abcSha1, CheckSum.SHA1Hash("abc.txt"));
			Assert.Equal("900150983CD24FB0D6963F7D28E17F72", CheckSum.MD5Hash("abc.txt"));
			Assert.Equal("900150983CD24FB0D6963F7D28E17F72", CheckSum.MD5StringHash("abc"));
			// Failures come back as text rather than exceptions: MD5Hash returns a fixed message
			// and SHA1Hash returns one prefixed with "ERROR: ".
			Assert.Equal("File Locked", CheckSum.MD5Hash("missing.txt"));
			Assert.StartsWith("ERROR: ", CheckSum.SHA1Hash("missing.txt"));
		}
	}
}
