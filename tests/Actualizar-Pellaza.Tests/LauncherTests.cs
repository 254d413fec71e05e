/*
 * Covers three launcher-side pieces. First, reading server status from StatusServer on fixed
 * loopback ports. Second, validating signed self-update descriptors and child start names. Third,
 * the error-report queue, its endpoint file and receipt parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using Pellaza.StandIns;
using Xunit;

namespace DorsaVan.Tests {
public class LauncherTests {
	[Fact]
	public void ServerStatusReadsTheGameServer() {
		ITransport local = new LocalUpdateTransport(Path.GetTempPath());
		foreach (var (state, text) in new[] { (1, "Local disponible"), (0, "Local en mantenimiento"), (3, "Local lleno") }) {
			// Ports 11002 and 13000 must be free. Each state byte maps to the expected text in the
			// table above: 1 available, 0 maintenance, 3 full.
			TcpListener[] server = StatusServer.Start(11002, 13000, (byte)state);
			try {
				Assert.Equal(text, LauncherServerStatus.ReadAsync(local).Result.Text);
				if (state == 1) Assert.Equal("Beta disponible", LauncherServerStatus.ReadAsync(new HttpsTransport()).Result.Text);
			} finally { foreach (TcpListener listener in server) listener.Stop(); }
		}
		// With no listener running, the status reads as unconfirmed rather than throwing.
		Assert.Equal("Local sin confirmar", LauncherServerStatus.ReadAsync(local).Result.Text);
	}
	[Fact]
	public void LauncherUpdatesMustBeSignedAndWellFormed() {
		SelfUpdater updater = new SelfUpdater(Path.GetTempPath(), Client.Key, "00000000T000000000000Z", null);
		// sign builds a descriptor with a fixed size of 100 and a 64-character hash, varying only
		// kind, schema, version and signing key, so each assert isolates one rule.
		Func<string, int, string, string, string> sign = (kind, schema, version, key) => Publisher.Sign(new Dictionary<string, object> { { "kind", kind }, { "schema", schema }, { "version", version }, { "size", 100 }, { "sha256", new string('a', 64) } }, key);
		Assert.Equal(Client.Version, updater.ReadDescriptor(sign("pellaza-launcher", 1, Client.Version, Publisher.Key())).Version);
		// Expected outcomes: the right kind with schema 1 passes; another kind or schema 2 is
		// incompatible; version 1.0 is invalid data; another key fails the signature check.
		Assert.Equal("La actualización del lanzador no es compatible.", Assert.Throws<InvalidDataException>(() => updater.ReadDescriptor(sign("otro", 1, Client.Version, Publisher.Key()))).Message);
		Assert.Equal("La actualización del lanzador no es compatible.", Assert.Throws<InvalidDataException>(() => updater.ReadDescriptor(sign("pellaza-launcher", 2, Client.Version, Publisher.Key()))).Message);
		Assert.Equal("Los datos del nuevo actualizador no son válidos.", Assert.Throws<InvalidDataException>(() => updater.ReadDescriptor(sign("pellaza-launcher", 1, "1.0", Publisher.Key()))).Message);
		using(RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048))
			Assert.Equal("La firma del actualizador no es válida.", Assert.Throws<InvalidDataException>(() => updater.ReadDescriptor(sign("pellaza-launcher", 1, Client.Version, other.ToXmlString(true)))).Message);
		Assert.Equal("Inicio del actualizador no reconocido.", Assert.Throws<InvalidDataException>(() => updater.ValidateChild(@"Local\PellazaLauncherReady-xyz")).Message);
	}
	[Fact]
	public void ErrorReportsAreQueuedOnlyWhenAllowed() {
		// Uses the real local application-data folder, so any existing privacy.json is saved here
		// and restored or deleted in finally.
		string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pellaza"), privacy = Path.Combine(folder, "privacy.json");
		string queue = Path.Combine(folder, "report-queue"), saved = File.Exists(privacy) ? File.ReadAllText(privacy) : null;
		Directory.CreateDirectory(folder);
		try {
			// With errors allowed, each Record writes one JSON file named by its returned id. The
			// second report is expected with version unknown and without its file name.
			File.WriteAllText(privacy, "{\"errors\":true}");
			string id = UpdaterReports.Record("UPDATE_INTEGRITY", Client.Version, "root.pck"), other = UpdaterReports.Record("UPDATE_FAILED", "versión mala", "otro.txt");
			Assert.Equal("{\"id\":\"" + id + "\",\"kind\":\"error\",\"source\":\"updater\",\"version\":\"" + Client.Version + "\",\"code\":\"UPDATE_INTEGRITY\",\"file\":\"root.pck\"}", File.ReadAllText(Path.Combine(queue, id + ".json")));
			Assert.Equal("{\"id\":\"" + other + "\",\"kind\":\"error\",\"source\":\"updater\",\"version\":\"unknown\",\"code\":\"UPDATE_FAILED\"}", File.ReadAllText(Path.Combine(queue, other + ".json")));
			File.Delete(Path.Combine(queue, id + ".json"));
			File.Delete(Path.Combine(queue, other + ".json"));
			File.WriteAllText(privacy, "{\"errors\":false}");
			Assert.Null(UpdaterReports.Record("UPDATE_FAILED", Client.Version));
		} finally {
			if (saved == null) File.Delete(privacy); else File.WriteAllText(privacy, saved);
		}
		// PrepareEndpoint writes the endpoint file when it is absent and replaces the legacy
		// address. It leaves any other content untouched and returns false then.
		string installation = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), endpoint = Path.Combine(installation, "reporting-endpoint.txt");
		Directory.CreateDirectory(installation);
		Assert.True(UpdaterReports.PrepareEndpoint(installation));
		Assert.Equal(UpdaterReports.Endpoint + "\n", File.ReadAllText(endpoint));
		File.WriteAllText(endpoint, "https://legacy-game.example/reportes/?api=ingest\n");
		Assert.True(UpdaterReports.PrepareEndpoint(installation));
		Assert.Equal(UpdaterReports.Endpoint + "\n", File.ReadAllText(endpoint));
		File.WriteAllText(endpoint, "otro");
		Assert.False(UpdaterReports.PrepareEndpoint(installation));
		Assert.Equal("otro", File.ReadAllText(endpoint));
		Directory.Delete(installation, true);
		// Receipts are accepted only as shown: 201 with duplicate false, or 200 with duplicate
		// true. A 200 with false, a 500, id OXI-0 or an extra key gives null.
		Assert.Equal("OXI-7", UpdaterReports.ParseReceipt(201, "{\"id\":\"OXI-7\",\"duplicate\":false}"));
		Assert.Equal("OXI-7", UpdaterReports.ParseReceipt(200, "{\"id\":\"OXI-7\",\"duplicate\":true}"));
		foreach (var (status, body) in new[] { (200, "{\"id\":\"OXI-7\",\"duplicate\":false}"), (500, "{\"id\":\"OXI-7\",\"duplicate\":false}"), (201, "{\"id\":\"OXI-0\",\"duplicate\":false}"), (201, "{\"id\":\"OXI-7\",\"duplicate\":false,\"x\":1}") })
			Assert.Null(UpdaterReports.ParseReceipt(status, body));
	}
}
}
