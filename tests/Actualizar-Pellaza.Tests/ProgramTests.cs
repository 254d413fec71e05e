/*
 * Starts the built program under mono with command-line flags and a temporary JSON output file,
 * then checks the exit code and the JSON. The cases are the self-test, verify-only against a
 * manifest file, and check against the fixture's update folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace DorsaVan.Tests {
public class ProgramTests {
	internal static (int code, string json) Run(string arguments) {
		string output = Path.GetTempFileName();
		try {
			// Results come from the file named by --json-output. Standard output is redirected and
			// drained before WaitForExit so a full pipe cannot stall the child.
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
	[Fact]
	public void VerifyOnlyListsChangesAndRefusesAnAlteredManifest() {
		using(Client client = new Client()) {
			string manifest = Path.Combine(client.Release, "current.json");
			File.WriteAllText(manifest, client.Manifest);
			var (code, json) = Run("--verify-only --manifest " + manifest + " --root " + client.Root);
			Assert.Equal(0, code);
			Assert.Contains("\"changes\":[\"pack/locale.pck\",\"pack/new.pck\",\"pellaza-version.txt\"]", json);
			Dictionary<string, string> envelope = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(client.Manifest);
			byte[] payload = Convert.FromBase64String(envelope["payload"]);
			// Flips the low bit of the second-to-last payload byte, keeping the envelope well
			// formed but breaking the signature. Verify-only must then exit 1 with the
			// bad-signature message.
			payload[payload.Length - 2] ^= 1;
			envelope["payload"] = Convert.ToBase64String(payload);
			File.WriteAllText(manifest, new JavaScriptSerializer().Serialize(envelope));
			(code, json) = Run("--verify-only --manifest " + manifest + " --root " + client.Root);
			Assert.Equal(1, code);
			Assert.Contains("\"ok\":false", json);
			Assert.Contains("La firma de la actualización no es válida. No se cambió ningún archivo.", new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json)["error"] as string);
		}
	}
	[Fact]
	public void CheckFetchesTheLocalManifest() {
		using(Client client = new Client()) {
			var (code, json) = Run("--check --root " + client.Root);
			Assert.Equal(0, code);
			Assert.Contains("\"changes\":[\"pack/locale.pck\",\"pack/new.pck\",\"pellaza-version.txt\"]", json);
			// Expects the manifest to come from the fixture's local update folder rather than over
			// HTTPS.
			Assert.Contains("\"signedWithHttps\":false", json);
		}
	}
}
}
