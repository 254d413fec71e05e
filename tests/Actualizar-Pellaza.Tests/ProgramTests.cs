using System.Diagnostics;
using System.IO;
using Xunit;

namespace DorsaVan.Tests {
public class ProgramTests {
	internal static (int code, string json) Run(string arguments) {
		string output = Path.GetTempFileName();
		try {
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + arguments + " --json-output \"" + output + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
			using(Process process = Process.Start(info)) {
				process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, File.ReadAllText(output));
			}
		} finally { File.Delete(output); }
	}
	[Fact]
	public void SelfTestChecksTheEmbeddedKeyAndPacks() {
		var (code, json) = Run("--self-test");
		Assert.Equal(0, code);
		Assert.Contains("\"ok\":true", json);
		Assert.Contains("\"protectedPacks\":4", json);
		(code, json) = Run("--self-test --check");
		Assert.Equal(1, code);
		Assert.Contains("\"ok\":false", json);
	}
}
}
