/*
 * Drives UpdaterEngine directly against a Client fixture through these scenarios: a full apply, a
 * cancelled and resumed download, a failed apply with rollback and later recovery, repair before
 * launching, the configuration launch, and restoring base files from an embedded seed. Results are
 * checked on disk, mostly by comparing files with the release tree.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace DorsaVan.Tests {
public class EngineTests {
	[Fact]
	public void ApplyBringsAStaleClientToTheManifest() {
		using(Client client = new Client()) {
			UpdaterEngine engine = client.Engine();
			UpdatePlan plan = engine.Inspect(engine.FetchManifest());
			// Three changes are expected: the two differing packs plus the version marker.
			// config/locale.cfg is published in seed mode, so the player's 12-byte copy must
			// survive, as checked below.
			Assert.Equal(3, engine.Apply(plan, null).Changed);
			Assert.True(client.Matches("pack/locale.pck") && client.Matches("pack/new.pck"));
			Assert.Equal(Client.Version + "\n", File.ReadAllText(Path.Combine(client.Root, "pellaza-version.txt")));
			Assert.Equal(12, new FileInfo(Path.Combine(client.Root, "config/locale.cfg")).Length);
			Assert.False(Directory.Exists(Path.Combine(client.Root, ".pellaza-update")));
		}
	}
	[Fact]
	public void ACancelledDownloadStaysPausedAndResumesFromWhatItKept() {
		using(Client client = new Client()) {
			UpdaterEngine engine = client.Engine();
			CancellationTokenSource pause = new CancellationTokenSource();
			UpdatePlan plan = engine.Inspect(client.Manifest);
			// The progress callback cancels once the large pack has received some bytes, so the
			// download stops part-way and Apply throws.
			Assert.Throws<OperationCanceledException>(() => engine.Apply(plan, update => { if (update.File == "pack/locale.pck" && update.ReceivedBytes > 0) pause.Cancel(); }, pause.Token));
			string work = Path.Combine(client.Root, ".pellaza-update");
			Assert.True(File.Exists(Path.Combine(work, "download.paused")));
			// The pause leaves exactly one partial file in downloads, which the later Apply is
			// expected to resume from.
			Assert.Single(Directory.GetFiles(Path.Combine(work, "downloads")));
			Assert.False(client.Matches("pack/locale.pck"));
			// Inspecting again must not clear the pause; only ResumeDownloads does.
			engine.Inspect(client.Manifest);
			Assert.True(engine.IsDownloadPaused());
			engine.ResumeDownloads();
			Assert.False(engine.IsDownloadPaused());
			engine.Apply(plan, null);
			Assert.True(client.Matches("pack/locale.pck") && client.Matches("pack/new.pck"));
			Assert.False(Directory.Exists(work));
		}
	}
	[Fact]
	public void AFailedApplyRestoresTheOriginalsAndRecoversLater() {
		using(Client client = new Client()) {
			string original = UpdaterEngine.Hash(Path.Combine(client.Root, "pack/locale.pck"));
			// The checkpoint callback fails the run at a named step. Throwing at replaced:0
			// simulates a crash after the first replacement, and the asserts expect the original
			// pack back and the new pack absent.
			UpdaterEngine engine = client.Engine(step => { if (step == "replaced:0") throw new IOException("corte"); });
			Assert.Equal("corte", Assert.Throws<IOException>(() => engine.Apply(engine.Inspect(client.Manifest), null)).Message);
			Assert.Equal(original, UpdaterEngine.Hash(Path.Combine(client.Root, "pack/locale.pck")));
			Assert.False(File.Exists(Path.Combine(client.Root, "pack/new.pck")));
			// This run fails while staging and again during recovery before cleanup. The journal
			// therefore stays, and Inspect keeps refusing until a fresh engine's Recover succeeds.
			engine = client.Engine(step => { if (step == "stage:1" || step == "recovered:before-cleanup") throw new IOException("corte"); });
			Assert.StartsWith("La actualización se detuvo y necesita recuperar sus archivos", Assert.Throws<IOException>(() => engine.Apply(engine.Inspect(client.Manifest), null)).Message);
			Assert.True(File.Exists(Path.Combine(client.Root, ".pellaza-update", "journal.json")));
			Assert.Throws<IOException>(() => engine.Inspect(client.Manifest));
			Assert.True(client.Engine().Recover());
			Assert.Equal(original, UpdaterEngine.Hash(Path.Combine(client.Root, "pack/locale.pck")));
			// Recovery restores the original pack while keeping two downloaded files in the
			// downloads folder.
			Assert.Equal(2, Directory.GetFiles(Path.Combine(client.Root, ".pellaza-update", "downloads")).Length);
		}
	}
	[Fact]
	public void PlayRepairsADamagedPackAndStartsTheGame() {
		using(Client client = new Client()) {
			UpdaterEngine engine = client.Engine();
			engine.Apply(engine.Inspect(client.Manifest), null);
			// Zeroing a base pack after a clean apply damages it. LaunchWithRepair must restore it
			// from the manifest before starting the game, which Stop then ends.
			File.WriteAllBytes(Path.Combine(client.Root, "pack/root.pck"), new byte[100]);
			engine.LaunchWithRepair(client.Manifest, null);
			Assert.True(client.Matches("pack/root.pck"));
			Assert.True(client.Stop("Metin2.exe"));
		}
	}
	[Fact]
	public void ConfigurationStartsConfigExeWhenPresent() {
		using(Client client = new Client()) {
			// With no Config.exe in the root the launch throws. Copying the Publisher assembly
			// there lets it start, and Stop confirms a process ran.
			Assert.Equal("No se encontró la configuración del juego.", Assert.Throws<IOException>(() => client.Engine().LaunchConfiguration()).Message);
			File.Copy(Client.Game, Path.Combine(client.Root, "Config.exe"));
			client.Engine().LaunchConfiguration();
			Assert.True(client.Stop("Config.exe"));
		}
	}
	[Fact]
	public void TheEmbeddedSeedRestoresMissingBaseFiles() {
		using(Client client = new Client()) {
			// Writes the two libraries and two seed configs so that only the game executable and
			// locale.cfg are missing. The seed function maps resource names to files in the
			// release tree and returns null for names that tree lacks.
			foreach (string name in new[] { "D3DCompiler_43.dll", "D3DX9_43.dll", "config/mouse.cfg", "config/metin2.cfg" }) Client.Write(client.Root, name, 64, 6);
			File.Delete(Path.Combine(client.Root, "Metin2.exe"));
			File.Delete(Path.Combine(client.Root, "config/locale.cfg"));
			File.Copy(Path.Combine(client.Updates, "current.json"), Path.Combine(client.Release, "manifest.json"));
			Func<string, Stream> seed = name => {
				string file = Path.Combine(client.Release, name.Substring("Pellaza.Install.Seed.".Length));
				return File.Exists(file) ? File.OpenRead(file) : null;
			};
			// With an empty version marker, nothing is restored, as the next assert expects.
			Client.Write(client.Root, "pellaza-version.txt", 0, 0);
			client.Engine().MaterializeEmbeddedClient(seed);
			Assert.False(File.Exists(Path.Combine(client.Root, "Metin2.exe")));
			File.WriteAllText(Path.Combine(client.Root, "pellaza-version.txt"), Client.Version + "\n");
			// An 11-byte release copy no longer matches the copied manifest, so materializing is
			// refused. Rewriting the original 10 bytes lets both files be restored.
			Client.Write(client.Release, "config/locale.cfg", 11, 4);
			Assert.Throws<InvalidDataException>(() => client.Engine().MaterializeEmbeddedClient(seed));
			Client.Write(client.Release, "config/locale.cfg", 10, 4);
			client.Engine().MaterializeEmbeddedClient(seed);
			Assert.True(client.Matches("Metin2.exe") && client.Matches("config/locale.cfg"));
		}
	}
}
}
