/*
 * Checks the rules enforced by UpdaterEngine and the transports. Resign decodes the fixture's
 * signed manifest, lets a case edit the payload and file list, then signs it again with the
 * publisher key, so each case fails on its rule rather than on the signature. Other tests cover
 * incomplete or older clients, a pending journal, and transports refusing addresses or resuming
 * partial files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Pellaza.StandIns;
using Xunit;

namespace DorsaVan.Tests {
public class RulesTests {
	static string Resign(Client client, Action<Dictionary<string, object>, List<Dictionary<string, object>>> change) {
		// The envelope holds a base64 JSON payload. DeserializeObject yields dictionaries and
		// object arrays, so the file rows are cast one by one.
		Dictionary<string, object> payload = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(Convert.FromBase64String(new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(client.Manifest)["payload"])));
		List<Dictionary<string, object>> files = ((object[])payload["files"]).Cast<Dictionary<string, object>>().ToList();
		change(payload, files);
		// The edited list replaces the original array before signing.
		payload["files"] = files;
		return Publisher.Sign(payload, Publisher.Key());
	}
	static Dictionary<string, object> Row(List<Dictionary<string, object>> files, string path) { return files.Single(file => (string)file["path"] == path); }
	[Fact]
	public void ManifestRulesRefuseWhatDoesNotBelong() {
		using(Client client = new Client()) {
			// Each case changes one thing and expects its own message. The changes are: a newer
			// schema, a list cut to three rows, a duplicated row, a parent segment, a backslash, a
			// reserved device name, an unexpected path, a missing base pack, a seed file switched
			// to managed, and a version marker of the wrong size.
			var cases = new (Action<Dictionary<string, object>, List<Dictionary<string, object>>> change, string message)[] {
				((payload, files) => payload["schema"] = 2, "Esta actualización requiere otra versión del actualizador."),
				((payload, files) => files.RemoveRange(3, files.Count - 3), "Lista de archivos incompleta."),
				((payload, files) => files.Add(files[0]), "Archivo duplicado o inválido en la actualización."),
				((payload, files) => Row(files, "pack/new.pck")["path"] = "pack/../new.pck", "Nombre de archivo no permitido."),
				((payload, files) => Row(files, "pack/new.pck")["path"] = "pack\\new.pck", "Ruta de archivo no permitida."),
				((payload, files) => Row(files, "pack/new.pck")["path"] = "pack/CON.pck", "Nombre de archivo no permitido."),
				((payload, files) => Row(files, "pack/new.pck")["path"] = "readme.txt", "El archivo no pertenece a esta actualización."),
				((payload, files) => files.Remove(Row(files, "pack/uiscript.pck")), "El manifiesto no contiene los archivos principales."),
				((payload, files) => Row(files, "config/locale.cfg")["mode"] = "managed", "No se permite reemplazar tu configuración personal."),
				((payload, files) => Row(files, "pellaza-version.txt")["size"] = 24, "El sello no corresponde a la versión publicada."),
			};
			foreach (var rule in cases)
				Assert.Equal(rule.message, Assert.Throws<InvalidDataException>(() => client.Engine().Inspect(Resign(client, rule.change))).Message);
		}
	}
	[Fact]
	public void InstallationRulesRefuseIncompleteClientsOlderReleasesAndPendingJournals() {
		using(Client client = new Client()) {
			// Hides the game executable, then a pack, expecting two different installation errors.
			// Each file is restored before the next check.
			string game = Path.Combine(client.Root, "Metin2.exe"), locale = Path.Combine(client.Root, "pack/locale.pck");
			File.Move(game, game + ".old");
			Assert.StartsWith("Selecciona el cliente completo", Assert.Throws<InvalidDataException>(() => client.Engine().ValidateInstallation()).Message);
			File.Move(game + ".old", game);
			File.Move(locale, locale + ".old");
			Assert.StartsWith("Faltan demasiados archivos", Assert.Throws<InvalidDataException>(() => client.Engine().ValidateInstallation()).Message);
			File.Move(locale + ".old", locale);
			UpdatePlan plan = client.Engine().Inspect(client.Manifest);
			// A marker newer than the published version makes Inspect refuse the release, whether
			// or not the manifest lists the marker file.
			File.WriteAllText(Path.Combine(client.Root, "pellaza-version.txt"), "20991231T000000000000Z\n");
			foreach (string manifest in new[] { client.Manifest, Resign(client, (payload, files) => files.Remove(Row(files, "pellaza-version.txt"))) })
				Assert.Equal("El servidor de descarga ofrece una versión anterior a la de tu juego.", Assert.Throws<InvalidDataException>(() => client.Engine().Inspect(manifest)).Message);
			// Once a journal file exists, Inspect refuses with the pending-update message, and
			// Apply refuses even a plan inspected earlier.
			Client.Write(client.Root, ".pellaza-update/journal.json", 2, 0);
			Assert.StartsWith("Hay una actualización pendiente", Assert.Throws<IOException>(() => client.Engine().Inspect(client.Manifest)).Message);
			Assert.Equal("Primero recupera la actualización pendiente.", Assert.Throws<IOException>(() => client.Engine().Apply(plan, null)).Message);
		}
	}
	[Fact]
	public void TransportsServeOnlyTheUpdateLayout() {
		string destination = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		// Each address differs from the allowed layout in one part: scheme, host, port, user info,
		// query, blob path or folder. All must be refused before the destination is written.
		foreach (string address in new[] { "http://updates.example/pellaza-updates/current.json", "https://other.example/pellaza-updates/current.json", "https://updates.example:444/pellaza-updates/current.json", "https://user@updates.example/pellaza-updates/current.json", "https://updates.example/pellaza-updates/current.json?v=1", "https://updates.example/pellaza-updates/blobs/abc", "https://updates.example/game-updates/current.json" })
			Assert.Equal("La dirección de actualización no está permitida.", Assert.Throws<InvalidDataException>(() => new HttpsTransport().Download(new Uri(address), destination, -1, null)).Message);
		Assert.False(File.Exists(destination));
		using(Client client = new Client()) {
			string blob = UpdaterEngine.Hash(Path.Combine(client.Release, "pack/locale.pck"));
			ITransport transport = InstallationLayout.Resolve(client.Root).CreateTransport();
			Uri address = new Uri(HttpsTransport.UpdateOrigin + "blobs/" + blob);
			// A declared size one byte short of the 200000-byte blob must be refused.
			Assert.Throws<InvalidDataException>(() => transport.Download(address, destination, 199999, null));
			// Leaves the first 70000 bytes at the destination. The first progress report must then
			// start at 70000, showing a resume rather than a restart, and the finished file must
			// hash like the release pack.
			File.WriteAllBytes(destination, File.ReadAllBytes(Path.Combine(client.Release, "pack/locale.pck")).Take(70000).ToArray());
			long first = -1;
			transport.Download(address, destination, 200000, (received, total) => { if (first < 0) first = received; });
			Assert.Equal(70000, first);
			Assert.Equal(blob, UpdaterEngine.Hash(destination));
			File.Delete(destination);
		}
	}
}
}
