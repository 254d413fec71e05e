/*
 * Each Client creates a fresh temporary client tree and a sibling release tree, and hands out
 * engines wired to that root. Tests compare files across the two trees with Matches and end
 * launched processes with Stop. Dispose deletes both trees. The assembly attribute below makes the
 * tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Pellaza.StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorsaVan.Tests {
// A stale client (the four base packs, the game stand-in as Metin2.exe, a player's config/locale.cfg, the local
// flag) and a release one version ahead, published by the update server's stand-in into its pellaza-updates.
internal sealed class Client : IDisposable {
	internal const string Version = "20261211T120000000000Z";
	/// <summary>
	/// Game is the path of the Publisher assembly, which the fixture copies in as the game
	/// executable. Tests launch it and later end it with Stop.
	/// </summary>
	internal static readonly string Key = Resource("Pellaza.PublicKey.xml"), Game = typeof(Publisher).Assembly.Location;
	internal static readonly string[] Packs = Resource("Pellaza.BasePacks.txt").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
	internal readonly string Root, Release, Updates;
	internal Client(bool local = true) {
		Root = Path.Combine(Path.GetTempPath(), "pellaza-" + Guid.NewGuid().ToString("N"));
		Release = Root + "-release";
		Updates = Path.Combine(Root, "pellaza-updates");
		foreach (string pack in Packs) {
			Write(Root, pack, 100, 1);
			Write(Release, pack, 100, 1);
		}
		// The release differs from the client in a larger locale.pck, a new pack, and a 10-byte
		// config/locale.cfg against the client's 12-byte one.
		Write(Release, "pack/locale.pck", 200000, 2);
		Write(Release, "pack/new.pck", 100, 3);
		Write(Release, "config/locale.cfg", 10, 4);
		Write(Root, "config/locale.cfg", 12, 5);
		File.Copy(Game, Path.Combine(Root, "Metin2.exe"));
		File.Copy(Game, Path.Combine(Release, "Metin2.exe"));
		if (local) Write(Root, "config/pellaza-local-dev.flag", 0, 0);
		Directory.CreateDirectory(Updates);
		Publisher.Publish(Release, Updates, Version);
	}
	internal static string Resource(string name) {
		using(StreamReader reader = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream(name))) return reader.ReadToEnd();
	}
	internal static void Write(string root, string path, int size, int fill) {
		string file = Path.Combine(root, path);
		Directory.CreateDirectory(Path.GetDirectoryName(file));
		// Fills SIZE bytes counting up from FILL and wrapping modulo 256, so size 3 with fill 255
		// writes 255, 0, 1.
		File.WriteAllBytes(file, Enumerable.Range(fill, size).Select(i => (byte)i).ToArray());
	}
	internal string Manifest { get { return File.ReadAllText(Path.Combine(Updates, "current.json")); } }
	internal UpdaterEngine Engine(Action<string> checkpoint = null) {
		return new UpdaterEngine(Root, Key, Packs, InstallationLayout.Resolve(Root).CreateTransport(), checkpoint);
	}
	internal bool Matches(string path) { return UpdaterEngine.Hash(Path.Combine(Root, path)) == UpdaterEngine.Hash(Path.Combine(Release, path)); }
	// Ends the stand-in started from this client as FILE; true when one was running.
	internal bool Stop(string file) {
		// pkill -f matches full command lines containing this client's unique root, so it only
		// ends processes started from this client. It exits 0 only on a match, and up to 50 tries
		// 100 ms apart give a just-started process time to appear.
		for (int tries = 0; tries < 50; tries++, Thread.Sleep(100))
			using(Process kill = Process.Start("pkill", "-f " + Path.Combine(Root, file))) {
				kill.WaitForExit();
				if (kill.ExitCode == 0) return true;
			}
		return false;
	}
	public void Dispose() {
		Directory.Delete(Root, true);
		Directory.Delete(Release, true);
	}
}
}
