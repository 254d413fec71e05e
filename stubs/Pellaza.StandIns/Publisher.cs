// Stand-in for the update server's publishing side: writes the /pellaza-updates/ layout that
// LocalUpdateTransport serves (current.json, launcher.json, blobs/<sha256>), signed with stubs/signing-key.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Pellaza.StandIns {
internal static class Publisher {
	private static readonly string[] Seeds = { "config/locale.cfg", "config/mouse.cfg", "config/metin2.cfg" };
	internal static string Key() {
		using(Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("signing-key.xml"))
		using(StreamReader reader = new StreamReader(stream)) {
			string xml = reader.ReadToEnd();
			return xml.Substring(xml.IndexOf("<RSAKeyValue>", StringComparison.Ordinal));
		}
	}
	internal static string Sign(object payload, string key) {
		byte[] bytes = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(payload));
		using(RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
			rsa.PersistKeyInCsp = false;
			rsa.FromXmlString(key);
			byte[] signature = rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"));
			return new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "payload", Convert.ToBase64String(bytes) }, { "signature", Convert.ToBase64String(signature) } });
		}
	}
	private static Dictionary<string, object> Blob(string source, string output) {
		string hash;
		using(FileStream stream = File.OpenRead(source))
		using(SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
		Directory.CreateDirectory(Path.Combine(output, "blobs"));
		File.Copy(source, Path.Combine(output, "blobs", hash), true);
		return new Dictionary<string, object> { { "size", new FileInfo(source).Length }, { "sha256", hash } };
	}
	internal static void Publish(string client, string output, string version) {
		string root = Path.GetFullPath(client).TrimEnd(Path.DirectorySeparatorChar);
		List<object> files = new List<object>();
		foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(name => name, StringComparer.Ordinal)) {
			string path = file.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
			if (path != "pellaza-version.txt") files.Add(Entry(path, Blob(file, output)));
		}
		string marker = Path.GetTempFileName();
		try {
			File.WriteAllText(marker, version + "\n", Encoding.ASCII);
			files.Add(Entry("pellaza-version.txt", Blob(marker, output)));
		} finally { File.Delete(marker); }
		File.WriteAllText(Path.Combine(output, "current.json"), Sign(new Dictionary<string, object> { { "schema", 1 }, { "version", version }, { "files", files } }, Key()));
	}
	private static Dictionary<string, object> Entry(string path, Dictionary<string, object> blob) {
		return new Dictionary<string, object> { { "path", path }, { "size", blob["size"] }, { "sha256", blob["sha256"] }, { "mode", Seeds.Contains(path) ? "seed" : "managed" } };
	}
	internal static void Launcher(string exe, string output, string version) {
		Dictionary<string, object> blob = Blob(exe, output);
		File.WriteAllText(Path.Combine(output, "launcher.json"), Sign(new Dictionary<string, object> { { "kind", "pellaza-launcher" }, { "schema", 1 }, { "version", version }, { "size", blob["size"] }, { "sha256", blob["sha256"] } }, Key()));
	}
}
}
