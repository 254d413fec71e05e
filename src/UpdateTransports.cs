/*
 * Fetches update files by URI, either over HTTPS or from a local folder copy, and resolves where
 * an installation and its game files live. Both transports accept only the update host's fixed
 * paths: current.json, launcher.json and 64-hex-digit blobs. They stream into a destination file
 * under a size cap, report progress and honour cancellation. Sized blobs can resume a partial
 * file, while descriptor files must not already exist at the destination.
 * InstallationLayout.CreateTransport picks the local transport when a flag file is present under
 * the game root.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Globalization;
using System.Threading;

namespace DorsaVan {
internal sealed class UpdateFile {
	public string Path, Sha256, Mode;
	public long Size;
}
internal sealed class UpdatePlan {
	public string Envelope, Version;
	public List<UpdateFile> Files = new List<UpdateFile>();
	public List<UpdateFile> Changes = new List<UpdateFile>();
	/// <summary>
	/// Sums only the files in Changes, not the full file list.
	/// </summary>
	public long DownloadBytes { get { return Changes.Sum(f => f.Size); } }
}
internal sealed class UpdateResult { public int Changed; public string Version; }
internal sealed class UpdateProgress {
	public string Message; public int Percent;
	public string File; public long ReceivedBytes, TotalBytes;
	public double BytesPerSecond;
	public TimeSpan? Remaining;
}
internal sealed class HttpsTransport : ICancellableTransport, ITransport {
	internal const string Host = "updates.example";
	internal const string Origin = "https://" + Host;
	internal const string UpdateOrigin = Origin + "/pellaza-updates/";
	public void Download(Uri uri, string destination, long expectedSize, Action<long, long> progress) {
		Download(uri, destination, expectedSize, progress, CancellationToken.None);
	}
	public void Download(Uri uri, string destination, long expectedSize, Action<long, long> progress, CancellationToken cancellation) {
		if (uri.Scheme != "https" || !string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase) || uri.Port != 443 || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || (uri.AbsolutePath != "/pellaza-updates/current.json" && uri.AbsolutePath != "/pellaza-updates/launcher.json" && !Regex.IsMatch(uri.AbsolutePath, @"\A/pellaza-updates/blobs/[a-f0-9]{64}\z")))
			throw new InvalidDataException("La dirección de actualización no está permitida.");
		// This assignment changes the process-wide protocol setting, not just this request.
		ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
		bool blob = expectedSize >= 0 && uri.AbsolutePath.StartsWith("/pellaza-updates/blobs/", StringComparison.Ordinal);
		// Only a blob with a known size can resume. Its partial file length is reused when it lies
		// strictly between 0 and expectedSize.
		long existing = blob && File.Exists(destination) ? new FileInfo(destination).Length : 0;
		bool descriptor = uri.AbsolutePath == "/pellaza-updates/launcher.json";
		HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
		// Redirects are not followed. A response passes only as 200, or as a 206 matching the
		// requested range.
		request.AllowAutoRedirect = false;
		request.AutomaticDecompression = DecompressionMethods.None;
		request.Timeout = descriptor ? 7000 : 30000;
		request.ReadWriteTimeout = descriptor ? 7000 : 60000;
		request.UserAgent = "Metin2Pellaza-Updater/2";
		if (existing > 0 && existing < expectedSize) request.AddRange(existing);
		cancellation.ThrowIfCancellationRequested();
		using(CancellationTokenRegistration registration = cancellation.Register(request.Abort))
		using(HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
			// Resuming from 1000 of 5000 bytes requires the header "bytes 1000-4999/5000" and,
			// when a length is sent, a content length of 4000. A 200 reply to a range request
			// starts the file over instead.
			bool resume = response.StatusCode == HttpStatusCode.PartialContent && existing > 0 && existing < expectedSize;
			string contentRange = string.Format(CultureInfo.InvariantCulture, "bytes {0}-{1}/{2}", existing, expectedSize - 1, expectedSize);
			if ((!resume && response.StatusCode != HttpStatusCode.OK) || (resume && response.Headers["Content-Range"] != contentRange) || (expectedSize >= 0 && response.ContentLength >= 0 && response.ContentLength != expectedSize - (resume ? existing : 0)))
				throw new InvalidDataException("El servidor devolvió un archivo inesperado.");
			// Unsized downloads are capped at the descriptor limit for launcher.json and at 2 MiB
			// (2097152 bytes) otherwise.
			long maxSize = expectedSize >= 0 ? expectedSize : descriptor ? SelfUpdater.DescriptorLimit : 2097152;
			// Blobs that are not resumed are truncated by Create. Descriptor files use CreateNew,
			// which throws if the destination already exists.
			FileMode fileMode = resume ? FileMode.Open : blob ? FileMode.Create : FileMode.CreateNew;
			using(Stream input = response.GetResponseStream())
			using(FileStream output = new FileStream(destination, fileMode, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough)) {
				byte[] buffer = new byte[65536];
				long received = resume ? existing : 0;
				if (resume) {
					// The partial file must still have the length measured before the request, so
					// that appended bytes line up with the range.
					if (output.Length != existing) throw new IOException("La descarga pendiente cambió.");
					output.Position = existing;
				}
				if (progress != null) progress(received, expectedSize);
				for (int read; (read = input.Read(buffer, 0, buffer.Length)) != 0;)
				{
					cancellation.ThrowIfCancellationRequested();
					received += read;
					if (received > maxSize) throw new InvalidDataException("La descarga supera el tamaño autorizado.");
					output.Write(buffer, 0, read);
					if (progress != null) progress(received, expectedSize);
				}
				if (expectedSize >= 0 && received != expectedSize) throw new InvalidDataException("La descarga está incompleta.");
				// Flushing to disk before returning means a completed download is on disk before
				// any caller acts on it.
				output.Flush(true);
			}
		}
	}
}
internal sealed class InstallationLayout {
	internal const string InternalClient = ".pellaza-client";
	internal readonly string InstallationRoot, GameRoot;
	private InstallationLayout(string installationRoot, string gameRoot) {
		InstallationRoot = installationRoot;
		GameRoot = gameRoot;
	}
	/// <summary>
	/// Trailing separators are trimmed so that Path.GetFileName sees the last folder name. If that
	/// folder is itself the internal client folder, its parent becomes the installation root.
	/// Otherwise a nested internal client directory, if present, becomes the game root, and the
	/// requested folder serves as both roots when it is absent.
	/// </summary>
	internal static InstallationLayout Resolve(string requested) {
		string full = Path.GetFullPath(requested).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		if (!Directory.Exists(full)) {
			throw new InvalidDataException("No se encuentra la instalación de Pellaza.");
		}
		UpdaterEngine.CheckAncestors(full);
		if (string.Equals(Path.GetFileName(full), InternalClient, StringComparison.OrdinalIgnoreCase))
			return new InstallationLayout(Path.GetDirectoryName(full), full);
		string nested = Path.Combine(full, InternalClient);
		UpdaterEngine.CheckAncestors(nested);
		// A plain file named like the internal folder is rejected rather than ignored.
		if (File.Exists(nested)) throw new InvalidDataException("La carpeta interna de Pellaza no es válida.");
		return new InstallationLayout(full, Directory.Exists(nested) ? nested : full);
	}
	/// <summary>
	/// The flag file is looked up under the game root, while the local update copy is read from the
	/// installation root.
	/// </summary>
	internal ITransport CreateTransport() { return File.Exists(Path.Combine(GameRoot, "config", "pellaza-local-dev.flag")) ? new LocalUpdateTransport(Path.Combine(InstallationRoot, "pellaza-updates")) : new HttpsTransport(); }
}
internal sealed class LocalUpdateTransport : ICancellableTransport, ITransport {
	private readonly string source;
	internal LocalUpdateTransport(string source) {
		UpdaterEngine.CheckAncestors(source);
		this.source = source;
	}
	public void Download(Uri uri, string destination, long expectedSize, Action<long, long> progress) {
		Download(uri, destination, expectedSize, progress, CancellationToken.None);
	}
	public void Download(Uri uri, string destination, long expectedSize, Action<long, long> progress, CancellationToken cancellation) {
		// The host compare here is ordinal and case-sensitive, unlike the HTTPS transport's check.
		if (uri.Scheme != "https" || uri.Host != HttpsTransport.Host || uri.Port != 443 || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || !uri.AbsolutePath.StartsWith("/pellaza-updates/", StringComparison.Ordinal))
			throw new InvalidDataException("La dirección de actualización local no está permitida.");
		string relative = uri.AbsolutePath.Substring("/pellaza-updates/".Length);
		bool blob = Regex.IsMatch(relative, @"\Ablobs/[a-f0-9]{64}\z");
		bool descriptor = relative == "launcher.json";
		// Blobs need a size of zero or more. Non-blobs must be current.json or launcher.json and
		// be called with exactly -1, so a blob with -1 or current.json with 10 is refused.
		if ((blob ? expectedSize < 0 : (!descriptor && relative != "current.json")) || (!blob && expectedSize != -1))
			throw new InvalidDataException("El archivo no pertenece a la actualización local.");
		// The URI path below the updates prefix is mapped onto the source folder.
		string origin = Path.Combine(source, relative.Replace('/', Path.DirectorySeparatorChar));
		UpdaterEngine.CheckAncestors(origin);
		if (!File.Exists(origin)) throw new FileNotFoundException("Falta un archivo en la copia de actualización local.");
		long maxSize = blob ? expectedSize : descriptor ? SelfUpdater.DescriptorLimit : 2097152;
		using(FileStream input = new FileStream(origin, FileMode.Open, FileAccess.Read, FileShare.Read)) {
			if (input.Length > maxSize || (blob && input.Length != expectedSize)) throw new InvalidDataException("La actualización local no coincide con el tamaño esperado.");
			cancellation.ThrowIfCancellationRequested();
			using(FileStream output = new FileStream(destination, blob ? FileMode.OpenOrCreate : FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
				byte[] buffer = new byte[65536];
				long received = 0;
				if (blob) {
					// An existing partial blob is continued from its length: with 1200 of 5000
					// bytes present, both streams move to offset 1200 and only the rest is copied.
					// A partial file already at or beyond the expected size is emptied and copied
					// again in full.
					if (output.Length >= expectedSize) output.SetLength(0);
					received = output.Length;
					output.Position = input.Position = received;
				}
				if (progress != null) progress(received, expectedSize);
				for (int r; (r = input.Read(buffer, 0, buffer.Length)) != 0;) {
					cancellation.ThrowIfCancellationRequested();
					received += r;
					if (received > maxSize) throw new InvalidDataException("La actualización local supera el tamaño permitido.");
					output.Write(buffer, 0, r);
					if (progress != null) progress(received, expectedSize);
				}
				// Only blobs have a size to check against; descriptors are limited by maxSize
				// alone.
				if (blob && received != expectedSize) throw new IOException("La actualización local está incompleta.");
				output.Flush(true);
			}
		}
	}
}
}
