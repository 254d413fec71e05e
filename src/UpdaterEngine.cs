/*
 * Brings an installed game client folder up to date from an RSA-signed JSON manifest, and can
 * restore it after an interrupted run. FetchManifest downloads and verifies the signed envelope,
 * and Inspect compares each listed file with the disk to build a plan of changes. Apply
 * re-inspects, stages verified downloads under a hidden work folder, writes a journal, swaps each
 * file in with a backup, and then cleans up. RecoverCore reads that journal to roll back or
 * finish. Every entry point holds an exclusive lock file on the root, and each path is checked
 * against an allowlist, kept inside the root and refused if any ancestor is a reparse point.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace DorsaVan {
    /// <summary>
    /// Holds the normalized root, the public key, the baseline pack list and the injected
    /// transport, checkpoint and process-guard callbacks. The entry points (Inspect, Apply,
    /// Recover, FetchManifest, the launchers) take the lock themselves, while the private *Core
    /// helpers expect their caller to hold it already.
    /// </summary>
    internal sealed class UpdaterEngine {
        internal const string ManifestUrl = HttpsTransport.UpdateOrigin + "current.json";
        private const string ReleaseMarker = "pellaza-version.txt";
        /// <summary>
        /// Eight digits, a T, twelve digits and a Z make 22 characters, so a marker file holding
        /// such a version plus a newline is exactly 23 bytes, the length tested in InspectCore and
        /// MaterializeEmbeddedClient.
        /// </summary>
        private const string ReleasePattern = @"\A[0-9]{8}T[0-9]{12}Z\z";
        /// <summary>
        /// These files must exist locally at 64 bytes or more, and every manifest must list them.
        /// </summary>
        private static readonly string[] anchors = new[] { "Metin2.exe", "pack/root.pck", "pack/ETC.pck", "pack/uiscript.pck" };
        internal readonly string Root;
        private readonly string key;
        private readonly List<string> baseline;
        private readonly ITransport transport;
        private readonly Action<string> checkpoint;
        private readonly Action<string> processGuard;
        /// <summary>
        /// The 2097152-byte (2 MiB) JSON length matches the envelope size cap used in ReadManifest
        /// and FetchManifest, and the recursion limit bounds nesting depth.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2097152, RecursionLimit = 24 };
        internal UpdaterEngine(string root, string publicKeyXml, IEnumerable<string> baselinePacks, ITransport transport, Action<string> checkpoint = null, Action<string> processGuard = null) {
            if (string.IsNullOrWhiteSpace(root)) throw new InvalidDataException("Elige la carpeta del cliente instalado.");
            // The root is stored without a trailing separator so that Target's prefix test of Root
            // plus one separator is exact. For example "C:\Game\" becomes "C:\Game", and every
            // target must then start with "C:\Game\".
            Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(Root)) throw new InvalidDataException("La carpeta del cliente no existe.");
            key = publicKeyXml;
            baseline = baselinePacks.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // After duplicates are removed case-insensitively, at least three entries must remain,
            // and each must start with a case-sensitive "pack/".
            if (baseline.Count < 3 || baseline.Any(p => !p.StartsWith("pack/", StringComparison.Ordinal))) throw new InvalidDataException("No se encontró la base del actualizador.");
            foreach (var p in baseline) ValidatePath(p);
            this.transport = transport;
            // Apply and RecoverCore call the checkpoint with labels such as "stage:3",
            // "before-commit" or "restored:0" between steps. The default does nothing.
            this.checkpoint = checkpoint ?? delegate { };
            this.processGuard = processGuard ?? EnsureGameClosed;
            CheckAncestors(Root);
        }
        /// <summary>
        /// Returns the SHA-256 as 64 lowercase hex characters, the same form the manifest regex
        /// demands, so hashes are compared as plain strings.
        /// </summary>
        internal static string Hash(string path) {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        internal static void ValidatePath(string path) {
            // Rejects empty paths, paths longer than 180 characters, backslashes, colons (which
            // would allow drive letters or NTFS stream names) and leading slashes, so only
            // relative forward-slash paths get through.
            if (string.IsNullOrEmpty(path) || path.Length > 180 || path.Contains("\\") || path.Contains(":") || path.StartsWith("/")) throw new InvalidDataException("Ruta de archivo no permitida.");
            foreach (var part in path.Split('/')) {
                // Each segment must start with a letter, digit or underscore, must not end in a
                // dot or space, and must not be a Windows device name, even with an extension such
                // as "nul.txt". An empty segment from "a//b" fails the first regex.
                if (!Regex.IsMatch(part, @"\A[A-Za-z0-9_][A-Za-z0-9_. -]*\z") || part.EndsWith(".") || part.EndsWith(" ") || part == "." || part == ".." || Regex.IsMatch(part, @"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Nombre de archivo no permitido.");
            }
            var exact = new[] { "Metin2.exe", "D3DCompiler_43.dll", "D3DX9_43.dll", ReleaseMarker };
            var pack = Regex.IsMatch(path, @"\Apack/[A-Za-z0-9_][A-Za-z0-9_. -]*\.pck\z", RegexOptions.IgnoreCase);
            var bgm = Regex.IsMatch(path, @"\Abgm/[A-Za-z0-9_][A-Za-z0-9_. -]*\.mp3\z", RegexOptions.IgnoreCase);
            var seed = IsSeedPath(path);
            // The path must be an exact allowlisted file, a top-level .pck in pack, a top-level
            // .mp3 in bgm, or a seed config. The segment classes exclude "/", so "pack/sub/x.pck"
            // is refused.
            if (!exact.Contains(path, StringComparer.OrdinalIgnoreCase) && !pack && !bgm && !seed) throw new InvalidDataException("El archivo no pertenece a esta actualización.");
        }
        /// <summary>
        /// Seed files are installed only when absent and are never overwritten or rolled back once
        /// they exist.
        /// </summary>
        private static bool IsSeedPath(string path) {
            return new[] { "config/locale.cfg", "config/mouse.cfg", "config/metin2.cfg" }.Contains(path, StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Walks from the full path up to the volume root and throws if any existing component is a
        /// reparse point (symbolic link or junction). The loop ends when GetDirectoryName returns
        /// null or returns the same item.
        /// </summary>
        internal static void CheckAncestors(string path) {
            var item = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(item)) {
                // Components that do not exist yet make GetAttributes throw a not-found exception,
                // which is swallowed, so targets that are about to be created still pass.
                try { if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("No se permiten enlaces ni carpetas redirigidas: " + item); }
                catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
                var parent = Path.GetDirectoryName(item); if (string.Equals(item, parent, StringComparison.OrdinalIgnoreCase)) break; item = parent;
            }
        }
        /// <summary>
        /// Turns an allowlisted manifest path into an absolute path inside Root.
        /// </summary>
        private string Target(string relative) {
            ValidatePath(relative);
            var full = Path.GetFullPath(Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // GetFullPath has already normalized the combined path, so this prefix test catches
            // anything that still resolves outside the root.
            if (!full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ruta fuera del cliente.");
            CheckAncestors(full);
            if (Directory.Exists(full)) throw new IOException("Una carpeta ocupa el lugar de un archivo: " + relative);
            return full;
        }
        private string Work { get { return Path.Combine(Root, ".pellaza-update"); } }
        private string Journal { get { return Path.Combine(Work, "journal.json"); } }
        /// <summary>
        /// An empty file at this path marks that a download was cancelled. Only its existence
        /// matters, and reading the property also checks its ancestors.
        /// </summary>
        private string PauseMarker {
            get {
                var path = Path.Combine(Work, "download.paused");
                CheckAncestors(path);
                return path;
            }
        }
        internal bool IsDownloadPaused() { using (AcquireLock()) return File.Exists(PauseMarker); }
        internal void ResumeDownloads() { using (AcquireLock()) ClearPause(); }
        private void ClearPause() { var pause = PauseMarker; if (File.Exists(pause)) File.Delete(pause); }
        /// <summary>
        /// Called after cancellation, once recovery has already run. The work folder is created
        /// again because Cleanup may have removed it.
        /// </summary>
        private void SavePause() {
            SafeWork(); Directory.CreateDirectory(Work);
            using (File.Open(PauseMarker, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None)) { }
        }
        /// <summary>
        /// Refuses a work folder that is a link or that is taken by an ordinary file of the same
        /// name.
        /// </summary>
        private void SafeWork() { CheckAncestors(Work); if (File.Exists(Work)) throw new IOException("La carpeta de actualización está ocupada."); }
        /// <summary>
        /// The lock is the returned FileStream opened with FileShare.None and held until it is
        /// disposed. Any second open, even from this process, fails, so entry points cannot nest.
        /// LaunchWithRepair therefore calls them one after another, never inside one another. The
        /// lock file itself is never deleted.
        /// </summary>
        internal IDisposable AcquireLock() {
            CheckAncestors(Root); var lockPath = Path.Combine(Root, ".pellaza-update.lock"); CheckAncestors(lockPath);
            try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { throw new IOException("Ya hay otra actualización abierta en esta carpeta."); }
        }
        internal void ValidateInstallation() {
            CheckAncestors(Root);
            // Every anchor must exist with at least 64 bytes.
            foreach (var a in anchors) if (!File.Exists(Target(a)) || new FileInfo(Target(a)).Length < 64) throw new InvalidDataException("Selecciona el cliente completo ya instalado. Este programa no descarga el juego desde cero.");
            int existing = baseline.Count(p => File.Exists(Target(p)) && new FileInfo(Target(p)).Length >= 64);
            // At least 80% of the baseline, rounded up, must be present. With 10 packs that means
            // 8, and with 7 packs it means ceil(5.6) = 6.
            if (existing < (int)Math.Ceiling(baseline.Count * 0.8)) throw new InvalidDataException("Faltan demasiados archivos del cliente. Este programa sólo actualiza una instalación completa.");
        }
        /// <summary>
        /// Throws if any running process of that name was started from this root. Root is already
        /// normalized, so it compares directly with the executable's directory.
        /// </summary>
        internal static void EnsureGameClosed(string root) {
            foreach (var process in Process.GetProcessesByName("Metin2")) using (process) {
                string executable;
                // If a running instance's module path cannot be read (for example, access is
                // denied), the method fails instead of assuming the process runs from somewhere
                // else.
                try { if (process.HasExited) continue; executable = process.MainModule.FileName; }
                catch { throw new IOException("No se pudo comprobar el cliente abierto. Cierra Metin2 antes de continuar."); }
                if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(executable)), root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Cierra Metin2 Pellaza antes de actualizar. Tu partida no se cerrará automáticamente.");
            }
        }
        private Dictionary<string, object> Object(object value) { var result = value as Dictionary<string, object>; if (result == null) throw new InvalidDataException("Datos de actualización inválidos."); return result; }
        /// <summary>
        /// Comparing the key count and then requiring every allowed key means no key may be missing
        /// and no extra key may appear.
        /// </summary>
        private static void Keys(Dictionary<string, object> value, params string[] allowed) { if (value.Count != allowed.Length || allowed.Any(k => !value.ContainsKey(k))) throw new InvalidDataException("Estructura de actualización no reconocida."); }
        private static string Text(Dictionary<string, object> value, string name) { var result = value.ContainsKey(name) ? value[name] as string : null; if (result == null) throw new InvalidDataException("Texto de actualización inválido."); return result; }
        /// <summary>
        /// JavaScriptSerializer yields int or long for whole numbers, so strings and decimals are
        /// refused. It indexes directly, so callers run Keys first to be sure the key exists.
        /// </summary>
        private static long Number(Dictionary<string, object> value, string name) { var number = value[name]; if (!(number is int || number is long)) throw new InvalidDataException("Número de actualización inválido."); return Convert.ToInt64(number, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Checks the size and the RSA signature before the payload is parsed at all, then
        /// validates every file row against the allowlist and size limits.
        /// </summary>
        private UpdatePlan ReadManifest(string envelope) {
            if (envelope == null || envelope.Length > 2097152) throw new InvalidDataException("El manifiesto es demasiado grande.");
            var outer = Object(json.DeserializeObject(envelope)); Keys(outer, "payload", "signature");
            var payload = Convert.FromBase64String(Text(outer, "payload"));
            var signature = Convert.FromBase64String(Text(outer, "signature"));
            using (var rsa = new RSACryptoServiceProvider()) {
                // PersistKeyInCsp is false so the imported public key is not kept in a key
                // container.
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(key);
                // Keys shorter than 2048 bits are refused. VerifyData checks a SHA-256 PKCS#1 v1.5
                // signature over the raw payload bytes.
                if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("La firma de la actualización no es válida. No se cambió ningún archivo.");
            }
            // A strict UTF-8 decoder throws on invalid byte sequences instead of substituting
            // characters.
            var data = Object(json.DeserializeObject(new UTF8Encoding(false, true).GetString(payload))); Keys(data, "schema", "version", "files");
            if (Number(data, "schema") != 1) throw new InvalidDataException("Esta actualización requiere otra versión del actualizador.");
            var version = Text(data, "version");
            // Any version of 1 to 64 characters from this set is accepted here. Only a manifest
            // that carries the release marker must also match the stricter ReleasePattern.
            if (version.Length == 0 || version.Length > 64 || !Regex.IsMatch(version, @"\A[0-9TZtz+_.:\-]+\z")) throw new InvalidDataException("Versión no válida.");
            // Four rows is the minimum because all four anchors must be listed. 1024 is the upper
            // bound.
            var rows = data["files"] as object[]; if (rows == null || rows.Length < 4 || rows.Length > 1024) throw new InvalidDataException("Lista de archivos incompleta.");
            var plan = new UpdatePlan { Envelope = envelope, Version = version };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            foreach (var item in rows) {
                var row = Object(item); Keys(row, "path", "size", "sha256", "mode");
                var f = new UpdateFile { Path = Text(row, "path"), Size = Number(row, "size"), Sha256 = Text(row, "sha256"), Mode = Text(row, "mode") };
                ValidatePath(f.Path);
                // Duplicates are detected case-insensitively. Sizes must be between 0 and 4 GiB,
                // and hashes must already be lowercase hex.
                if (!seen.Add(f.Path) || f.Size < 0 || f.Size > 4294967296L || !Regex.IsMatch(f.Sha256, @"\A[a-f0-9]{64}\z")) throw new InvalidDataException("Archivo duplicado o inválido en la actualización.");
                if (anchors.Contains(f.Path, StringComparer.OrdinalIgnoreCase) && f.Size < 64) throw new InvalidDataException("Un archivo principal de la actualización está incompleto.");
                // The mode must be exactly "seed" for the three config paths and "managed" for
                // everything else.
                if (f.Mode != (IsSeedPath(f.Path) ? "seed" : "managed")) throw new InvalidDataException("No se permite reemplazar tu configuración personal.");
                if (string.Equals(f.Path, ReleaseMarker, StringComparison.OrdinalIgnoreCase)) {
                    // The marker's content is fixed by the version alone: the version's ASCII
                    // bytes plus "\n". For the version 12345678T123456789012Z that is 23 bytes,
                    // and both the size and the SHA-256 of those bytes must match the row.
                    var expected = Encoding.ASCII.GetBytes(version + "\n");
                    using (var sha = SHA256.Create()) {
                        var expectedHash = BitConverter.ToString(sha.ComputeHash(expected)).Replace("-", "").ToLowerInvariant();
                        // The ordinal path test also forces the marker's exact casing, which the
                        // case-insensitive check above does not.
                        if (f.Path != ReleaseMarker || !Regex.IsMatch(version, ReleasePattern) || f.Size != expected.Length || f.Sha256 != expectedHash) throw new InvalidDataException("El sello no corresponde a la versión publicada.");
                    }
                }
                // A running sum caps the whole update at 16 GiB.
                total += f.Size; if (total > 17179869184L) throw new InvalidDataException("La actualización supera el tamaño permitido.");
                plan.Files.Add(f);
            }
            // seen is case-insensitive, so an anchor listed with different casing still counts.
            if (anchors.Any(p => !seen.Contains(p))) throw new InvalidDataException("El manifiesto no contiene los archivos principales.");
            return plan;
        }
        /// <summary>
        /// Expects the caller to hold the lock. It validates the install, makes sure the game is
        /// closed, verifies the manifest, and then builds the list of files that differ from the
        /// disk.
        /// </summary>
        private UpdatePlan InspectCore(string envelope, CancellationToken cancellation = default(CancellationToken)) {
            cancellation.ThrowIfCancellationRequested();
            ValidateInstallation(); processGuard(Root);
            var plan = ReadManifest(envelope);
            var installedMarker = Target(ReleaseMarker);
            // A well-formed local marker blocks downgrades. A manifest that lacks a marker at all
            // is also refused whenever a local marker exists.
            if (File.Exists(installedMarker)) {
                if (!plan.Files.Any(file => file.Path == ReleaseMarker))
                    throw new InvalidDataException("El servidor de descarga ofrece una versión anterior a la de tu juego.");
                if (new FileInfo(installedMarker).Length == 23) {
                    var installedVersion = File.ReadAllText(installedMarker, Encoding.ASCII).TrimEnd('\n');
                    // Both versions are fixed-width digit strings, so ordinal order equals
                    // chronological order. 12345678T123456789013Z compares greater than
                    // 12345678T123456789012Z, so offering the second over the first is refused.
                    if (Regex.IsMatch(installedVersion, ReleasePattern) && string.CompareOrdinal(installedVersion, plan.Version) > 0)
                        throw new InvalidDataException("El servidor de descarga ofrece una versión anterior a la de tu juego.");
                }
            }
            foreach (var f in plan.Files) {
                cancellation.ThrowIfCancellationRequested();
                var local = Target(f.Path);
                // A seed file that is present is left alone whatever its content.
                if (f.Mode == "seed" && File.Exists(local)) continue;
                // The size check comes first so that files with the wrong length are not hashed.
                if (!File.Exists(local) || new FileInfo(local).Length != f.Size || Hash(local) != f.Sha256) plan.Changes.Add(f);
            }
            // OrderBy is stable and false sorts before true, so the marker moves to the end and is
            // written only after every other file.
            plan.Changes = plan.Changes.OrderBy(file => file.Path == ReleaseMarker).ToList();
            return plan;
        }
        /// <summary>
        /// Refuses to plan while a journal exists, and clears any pause marker once nothing is left
        /// to download.
        /// </summary>
        internal UpdatePlan Inspect(string envelope, CancellationToken cancellation = default(CancellationToken)) {
            using (AcquireLock()) {
                SafeWork();
                if (File.Exists(Journal)) throw new IOException("Hay una actualización pendiente de recuperar. Abre el actualizador para recuperarla.");
                var plan = InspectCore(envelope, cancellation);
                if (plan.Changes.Count == 0) ClearPause();
                return plan;
            }
        }
        internal bool CanPrepareReporting(UpdatePlan plan) { return CanSendReports && plan.Files.Any(file => file.Path == ReleaseMarker); }
        internal bool CanSendReports { get { return ReportsAllowed(Root, transport); } }
        internal static bool ReportsAllowed(string root, ITransport connection) {
            // Allowed only over HttpsTransport, and only when neither the local dev flag file nor
            // any of the three QA environment variables is present.
            return connection is HttpsTransport && !File.Exists(Path.Combine(root, "config", "pellaza-local-dev.flag")) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PELLAZA_QA_INPUT")) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PELLAZA_QA_BACKGROUND")) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PELLAZA_QA_REPORT_PORT"));
        }
        /// <summary>
        /// Downloads the envelope to a temporary file in the work folder, checks its size, verifies
        /// it through ReadManifest (the plan is discarded) and returns the raw text. The temporary
        /// file is always removed.
        /// </summary>
        internal string FetchManifest(CancellationToken cancellation = default(CancellationToken)) {
            cancellation.ThrowIfCancellationRequested();
            using (AcquireLock()) {
                ValidateInstallation(); processGuard(Root); SafeWork();
                if (File.Exists(Journal)) throw new IOException("Primero recupera la actualización pendiente.");
                Directory.CreateDirectory(Work);
                var downloaded = Path.Combine(Work, "manifest.download");
                CheckAncestors(downloaded); if (File.Exists(downloaded)) File.Delete(downloaded);
                try {
                    var cancellable = transport as ICancellableTransport;
                    try {
                        if (cancellable == null) transport.Download(new Uri(ManifestUrl), downloaded, -1, null);
                        else cancellable.Download(new Uri(ManifestUrl), downloaded, -1, null, cancellation);
                    }
                    catch (IOException) {
                        // If the token was cancelled, a transport failure caused by the cancel
                        // surfaces as OperationCanceledException. Otherwise the original exception
                        // is rethrown.
                        cancellation.ThrowIfCancellationRequested();
                        throw;
                    }
                    catch (WebException) {
                        cancellation.ThrowIfCancellationRequested();
                        throw;
                    }
                    cancellation.ThrowIfCancellationRequested();
                    CheckAncestors(downloaded);
                    // The length is checked before the file is read into memory.
                    if (new FileInfo(downloaded).Length > 2097152) throw new InvalidDataException("Manifiesto demasiado grande.");
                    var envelope = File.ReadAllText(downloaded, new UTF8Encoding(false, true));
                    ReadManifest(envelope);
                    return envelope;
                }
                finally {
                    if (File.Exists(downloaded)) { CheckAncestors(downloaded); File.Delete(downloaded); }
                }
            }
        }
        /// <summary>
        /// Writes the journal to journal.next with write-through and a flushed disk buffer, then
        /// swaps it into place with Replace or Move. Journal therefore always holds either the
        /// previous or the new content, never a partial write.
        /// </summary>
        private void WriteJournal(Dictionary<string, object> journal) {
            SafeWork(); var next = Path.Combine(Work, "journal.next"); CheckAncestors(next); CheckAncestors(Journal);
            if (File.Exists(next)) File.Delete(next);
            var bytes = new UTF8Encoding(false).GetBytes(json.Serialize(journal));
            using (var stream = new FileStream(next, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(Journal)) File.Replace(next, Journal, null, true); else File.Move(next, Journal);
        }
        /// <summary>
        /// The index is the position in plan.Changes and in the journal entries, so stage, backup
        /// and entry i always refer to the same file. Index 7 gives "0007.bin".
        /// </summary>
        private string WorkFile(string folder, int index) {
            SafeWork(); var path = Path.Combine(Work, folder, index.ToString("D4", CultureInfo.InvariantCulture) + ".bin"); CheckAncestors(path);
            if (Directory.Exists(path)) throw new IOException("Un directorio ocupa un archivo de recuperación.");
            return path;
        }
        /// <summary>
        /// Cache files are named by content hash, so a verified blob survives across runs and
        /// identical content shares one file.
        /// </summary>
        private string DownloadCache(UpdateFile file) {
            var folder = Path.Combine(Work, "downloads"); CheckAncestors(folder); Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, file.Sha256 + ".bin"); CheckAncestors(path); return path;
        }
        private void FetchBlob(UpdateFile file, string staged, Action<long, long> progress, CancellationToken cancellation) {
            var downloaded = DownloadCache(file);
            if (File.Exists(downloaded)) {
                var length = new FileInfo(downloaded).Length;
                // A complete, verified cache file is moved straight into stage. Progress reports
                // the full size with zero network bytes.
                if (length == file.Size && Hash(downloaded) == file.Sha256) {
                    File.Move(downloaded, staged);
                    if (progress != null) progress(file.Size, 0);
                    return;
                }
                // A mismatching cache file the same size or larger is deleted. A shorter one is
                // left in place and passed to the download as it is.
                if (length >= file.Size) File.Delete(downloaded);
            }
            var source = new Uri(HttpsTransport.UpdateOrigin + "blobs/" + file.Sha256);
            var cancellable = transport as ICancellableTransport;
            // With a cancellable transport the baseline starts at -1, and the first callback's
            // received count becomes it. A first report of 400 bytes followed by one of 1000
            // therefore counts 600 network bytes.
            long startOffset = cancellable == null ? 0 : -1;
            var report = new Action<long, long>((received, length) => {
                // Throwing from the callback aborts the transfer as soon as cancellation is
                // requested.
                cancellation.ThrowIfCancellationRequested();
                if (startOffset < 0) startOffset = received;
                if (progress != null) progress(received, received - startOffset);
            });
            if (cancellable == null) transport.Download(source, downloaded, file.Size, report);
            else {
                try { cancellable.Download(source, downloaded, file.Size, report, cancellation); }
                catch (WebException) { cancellation.ThrowIfCancellationRequested(); throw; }
                catch (IOException) { cancellation.ThrowIfCancellationRequested(); throw; }
            }
            cancellation.ThrowIfCancellationRequested(); CheckAncestors(downloaded);
            // The blob is verified again after the download, whatever the transport reported. A
            // failed blob is deleted so it is not reused from the cache.
            if (new FileInfo(downloaded).Length != file.Size || Hash(downloaded) != file.Sha256) {
                File.Delete(downloaded);
                throw new InvalidDataException("No se pudo verificar " + file.Path + ". El cliente sigue protegido.");
            }
            File.Move(downloaded, staged);
        }
        /// <summary>
        /// Deletes cached blobs the current plan does not need. Only names shaped like a hash plus
        /// .bin are touched.
        /// </summary>
        private void PruneDownloads(UpdatePlan plan) {
            var folder = Path.Combine(Work, "downloads"); CheckAncestors(folder); if (!Directory.Exists(folder)) return;
            var needed = new HashSet<string>(plan.Changes.Select(f => f.Sha256 + ".bin"), StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(folder, "*.bin", SearchOption.TopDirectoryOnly)) {
                var name = Path.GetFileName(file);
                if (!needed.Contains(name) && Regex.IsMatch(name, @"\A[a-f0-9]{64}\.bin\z")) { CheckAncestors(file); File.Delete(file); }
            }
        }
        /// <summary>
        /// Clamps the percentage to the range 0 to 100.
        /// </summary>
        private static void Progress(Action<UpdateProgress> progress, string message, string file, int percent) { if (progress != null) progress(new UpdateProgress { Message = message, File = file, Percent = Math.Max(0, Math.Min(100, percent)) }); }
        private static void DownloadProgress(Action<UpdateProgress> progress, Stopwatch clock, string file, long received, long total, long transferred) {
            // A total of zero returns early, which avoids dividing by zero.
            if (progress == null || total == 0) return;
            var elapsed = clock.Elapsed.TotalSeconds;
            // Speed stays 0 until a quarter second has passed, so the first samples do not give
            // wild estimates.
            var speed = elapsed >= .25 ? transferred / elapsed : 0;
            // The remaining time is capped at 604800 seconds (7 × 24 × 3600).
            TimeSpan? remaining = speed <= 0 ? (TimeSpan?)null : TimeSpan.FromSeconds(Math.Min((total - received) / speed, 604800.0));
            // Integer percentage: 50 received of 200 total gives 25.
            progress(new UpdateProgress { Message = "Descargando actualización", File = file, Percent = (int)(received * 100L / total), ReceivedBytes = received, TotalBytes = total, BytesPerSecond = speed, Remaining = remaining });
        }
        internal UpdateResult Apply(UpdatePlan requested, Action<UpdateProgress> progress) { return Apply(requested, progress, CancellationToken.None); }
        /// <summary>
        /// Runs in order: re-inspect, journal in the staging phase, download everything into stage,
        /// verify the originals, set the journal to applying, replace each file with a backup, set
        /// it to committed, clean up. Any failure rolls back through RecoverCore.
        /// </summary>
        internal UpdateResult Apply(UpdatePlan requested, Action<UpdateProgress> progress, CancellationToken cancellation) {
            using (AcquireLock()) {
                SafeWork(); if (File.Exists(Journal)) throw new IOException("Primero recupera la actualización pendiente.");
                // The plan is rebuilt under the lock from the envelope alone, so the caller's
                // requested.Changes is never trusted.
                var plan = InspectCore(requested.Envelope, cancellation); PruneDownloads(plan);
                if (plan.Changes.Count == 0) return new UpdateResult { Changed = 0, Version = plan.Version };
                Directory.CreateDirectory(Work); CheckAncestors(Path.Combine(Work, "stage")); CheckAncestors(Path.Combine(Work, "backup"));
                Directory.CreateDirectory(Path.Combine(Work, "stage")); Directory.CreateDirectory(Path.Combine(Work, "backup"));
                var entries = new List<object>();
                for (int i = 0; i < plan.Changes.Count; i++) {
                    var file = plan.Changes[i]; var target = Target(file.Path);
                    // A stray stage or backup file with no journal means an earlier state that
                    // cannot be accounted for, so the run stops without touching it.
                    if (File.Exists(WorkFile("stage", i)) || File.Exists(WorkFile("backup", i))) throw new IOException("Hay archivos de una actualización anterior sin registro. No se han tocado.");
                    var exists = File.Exists(target);
                    // Records the pre-update state of each file. An empty oldHash means the file
                    // did not exist, which RecoverCore enforces.
                    entries.Add(new Dictionary<string, object> { { "path", file.Path }, { "oldExists", exists }, { "oldHash", exists ? Hash(target) : "" } });
                }
                var journal = new Dictionary<string, object> { { "schema", 1 }, { "phase", "staging" }, { "manifest", plan.Envelope }, { "entries", entries.ToArray() } };
                // The journal is written before any download, so even an interrupted staging phase
                // is recovered.
                WriteJournal(journal);
                try {
                    // transferredFiles sums the manifest sizes of completed files for the
                    // percentage, while transferredBytes sums the bytes that actually crossed the
                    // network for the speed.
                    var transferredFiles = 0L; var downloadTotal = plan.DownloadBytes; var transferredBytes = 0L;
                    var clock = Stopwatch.StartNew(); DownloadProgress(progress, clock, null, transferredFiles, downloadTotal, transferredBytes);
                    for (int i = 0; i < plan.Changes.Count; i++) {
                        var file = plan.Changes[i]; var staged = WorkFile("stage", i); var previous = transferredFiles; long fileTransfer = 0; long lastReport = clock.ElapsedMilliseconds;
                        // Reports are throttled to one every 150 ms, except the final one when
                        // received reaches the file size.
                        try { cancellation.ThrowIfCancellationRequested(); FetchBlob(file, staged, (received, networkBytes) => { fileTransfer = networkBytes; var now = clock.ElapsedMilliseconds; if (now - lastReport < 150 && received < file.Size) return; lastReport = now; DownloadProgress(progress, clock, file.Path, previous + received, downloadTotal, transferredBytes + networkBytes); }, cancellation); }
                        catch (Exception ex) { ex.Data["PellazaFile"] = file.Path; throw; }
                        transferredBytes += fileTransfer; transferredFiles += file.Size;
                        checkpoint("stage:" + i);
                    }
                    cancellation.ThrowIfCancellationRequested();
                    Progress(progress, "Aplicando actualización", null, 100); processGuard(Root); checkpoint("before-commit");
                    // Every original is confirmed unchanged since inspection before the phase
                    // moves on, so nothing is replaced on stale information.
                    for (int i = 0; i < entries.Count; i++) VerifyOriginal((Dictionary<string, object>)entries[i]);
                    // From this phase on, recovery rolls back any file that was already replaced.
                    journal["phase"] = "applying";
                    WriteJournal(journal);
                    for (int i = 0; i < plan.Changes.Count; i++) {
                        processGuard(Root);
                        // Checked again for each file just before its replacement, because time
                        // passes between files.
                        VerifyOriginal((Dictionary<string, object>)entries[i]);
                        var file = plan.Changes[i]; var target = Target(file.Path); var staged = WorkFile("stage", i); var backup = WorkFile("backup", i);
                        var parent = Path.GetDirectoryName(target);
                        CheckAncestors(parent);
                        Directory.CreateDirectory(parent);
                        // The parent is checked both before and after it is created, so the
                        // directory actually used is verified.
                        CheckAncestors(parent);
                        // Replace moves the staged file over the target and puts the old content
                        // in backup i, which is what rollback restores from.
                        if (File.Exists(target)) File.Replace(staged, target, backup, true);
                        else File.Move(staged, target);
                        checkpoint("replaced:" + i);
                        // Re-hashes the applied file so that a bad write fails before the journal
                        // is committed.
                        if (Hash(Target(file.Path)) != file.Sha256) throw new IOException("No se pudo verificar el archivo aplicado.");
                        Progress(progress, "Aplicando actualización", file.Path, 100);
                    }
                    // Once committed, recovery only cleans up and no longer rolls back.
                    journal["phase"] = "committed"; WriteJournal(journal); checkpoint("committed"); checkpoint("cleanup:before");
                    Cleanup(entries.Count);
                    return new UpdateResult { Changed = plan.Changes.Count, Version = plan.Version };
                }
                catch (Exception firstFailure) {
                    // If recovery itself fails, the journal stays on disk and the user is asked to
                    // reopen the updater.
                    try { RecoverCore(); }
                    catch (Exception recoverFailure) { throw new IOException("La actualización se detuvo y necesita recuperar sus archivos. Vuelve a abrir el actualizador. " + recoverFailure.Message); }
                    // A pause is recorded only when the failure was a cancellation that the caller
                    // actually requested.
                    if (firstFailure is OperationCanceledException && cancellation.IsCancellationRequested) SavePause();
                    throw;
                }
            }
        }
        /// <summary>
        /// Throws if a file's existence or hash no longer matches what the journal recorded.
        /// </summary>
        private void VerifyOriginal(Dictionary<string, object> entry) {
            var target = Target(Text(entry, "path")); bool existed = (bool)entry["oldExists"];
            if (File.Exists(target) != existed || (existed && Hash(target) != Text(entry, "oldHash"))) throw new IOException("Un archivo cambió mientras se preparaba la actualización. Inténtalo de nuevo con el juego cerrado.");
        }
        internal bool Recover() { using (AcquireLock()) return RecoverCore(); }
        /// <summary>
        /// Writes missing client files from embedded resources. It acts only when the installed
        /// marker exactly matches the embedded manifest's version, and each written file must match
        /// its size and hash.
        /// </summary>
        internal void MaterializeEmbeddedClient(Func<string, Stream> resource) {
            var clientFiles = new[] { "Metin2.exe", "D3DCompiler_43.dll", "D3DX9_43.dll", "config/locale.cfg", "config/mouse.cfg", "config/metin2.cfg" };
            var missing = clientFiles.Where(name => !File.Exists(Target(name))).ToArray();
            // Returns before taking the lock when nothing is missing.
            if (missing.Length == 0) return;
            using (var manifestResource = resource("Pellaza.Install.Seed.manifest.json")) {
                // With no embedded manifest it returns without an error.
                if (manifestResource == null) return;
                if (manifestResource.Length <= 0 || manifestResource.Length > 2097152) throw new InvalidDataException("La base integrada de Pellaza no es válida.");
                string manifest;
                // leaveOpen is true because the outer using already disposes the resource stream.
                using (var reader = new StreamReader(manifestResource, new UTF8Encoding(false, true), false, 4096, true)) manifest = reader.ReadToEnd();
                using (AcquireLock()) {
                    RecoverCore();
                    processGuard(Root);
                    // The embedded manifest goes through the same signature check as a downloaded
                    // one.
                    var plan = ReadManifest(manifest);
                    var marker = Target(ReleaseMarker);
                    // Returns silently unless the marker is exactly 23 bytes and holds this
                    // version plus "\n".
                    if (!File.Exists(marker) || new FileInfo(marker).Length != 23 || File.ReadAllText(marker, Encoding.ASCII) != plan.Version + "\n") return;
                    foreach (var name in missing) {
                        var target = Target(name);
                        if (File.Exists(target)) continue;
                        // ReadManifest has already rejected duplicate paths, so this finds either
                        // one row or null, and the row's mode must match the path's kind.
                        var file = plan.Files.SingleOrDefault(item => item.Path == name && item.Mode == (IsSeedPath(name) ? "seed" : "managed"));
                        using (var embedded = resource("Pellaza.Install.Seed." + name)) {
                            if (file == null || embedded == null || embedded.Length != file.Size) throw new InvalidDataException("Falta un archivo de la base integrada de Pellaza.");
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            CheckAncestors(target);
                            // Writes to a uniquely named temporary file beside the target and
                            // moves it into place only after the hash matches. The finally block
                            // removes the temporary file on any failure.
                            var partial = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                            try {
                                using (var writer = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { embedded.CopyTo(writer); writer.Flush(true); }
                                if (Hash(partial) != file.Sha256) throw new InvalidDataException("Un archivo integrado de Pellaza no supera la comprobación.");
                                File.Move(partial, target);
                            }
                            finally { if (File.Exists(partial)) File.Delete(partial); }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Starts the client only when recovery has run and no file differs from the manifest. The
        /// lock is released before waiting on the new process.
        /// </summary>
        internal void LaunchGame(string envelope, CancellationToken cancellation = default(CancellationToken)) {
            cancellation.ThrowIfCancellationRequested();
            string eventName;
            using (var ready = LauncherHandoff.NewEvent("Local\\PellazaGameReady-", out eventName)) {
                Process started; bool readySignal;
                // Scans the executable for the event variable's name to decide whether it will
                // signal readiness, then passes the event name through the environment.
                using (AcquireLock()) { RecoverCore(); if (InspectCore(envelope, cancellation).Changes.Count != 0) throw new InvalidDataException("Hay archivos pendientes de actualizar. Completa la actualización antes de jugar."); var game = Target("Metin2.exe"); readySignal = HasReadySignal(game, "PELLAZA_LAUNCH_READY_EVENT"); var startInfo = new ProcessStartInfo(game) { WorkingDirectory = Root, UseShellExecute = false }; startInfo.EnvironmentVariables["PELLAZA_LAUNCH_READY_EVENT"] = eventName; cancellation.ThrowIfCancellationRequested(); started = Process.Start(startInfo); }
                // A client that supports the signal is given 25 seconds. Any other client counts
                // as failed if it cannot start or exits within 1.5 seconds.
                using (var process = started) { if (readySignal) LauncherHandoff.Wait(process, ready, TimeSpan.FromSeconds(25)); else if (process == null || process.WaitForExit(1500)) throw new IOException("El cliente se cerró antes de abrir."); }
            }
        }
        /// <summary>
        /// Looks for the marker as ASCII or as UTF-16LE in 64 KiB chunks. Both encodings begin with
        /// the same first byte, so a single first-byte test filters candidates for both.
        /// </summary>
        private static bool HasReadySignal(string executable, string marker) {
            var ascii = Encoding.ASCII.GetBytes(marker);
            var unicode = Encoding.Unicode.GetBytes(marker);
            // The overlap is one byte less than the UTF-16 form, the longest partial match that
            // can straddle a chunk boundary. The 26-character name used by LaunchGame gives 52
            // bytes and an overlap of 51.
            int overlap = unicode.Length - 1; int carried = 0;
            var buffer = new byte[65536 + overlap];
            using (var stream = File.OpenRead(executable)) {
                int read;
                while ((read = stream.Read(buffer, carried, buffer.Length - carried)) != 0) {
                    int available = carried + read;
                    for (int i = 0; i < available; i++) {
                        if (buffer[i] == ascii[0] && (SequenceAt(buffer, available, i, ascii) || SequenceAt(buffer, available, i, unicode))) return true;
                    }
                    // The tail of each chunk is copied to the front and scanned again with the
                    // next read, so a match split across two reads is still found.
                    carried = Math.Min(overlap, available); Buffer.BlockCopy(buffer, available - carried, buffer, 0, carried);
                }
            }
            return false;
        }
        private static bool SequenceAt(byte[] block, int length, int offset, byte[] pattern) {
            // A pattern that would run past the valid data counts as no match.
            if (length - offset < pattern.Length) return false;
            for (int i = 0; i < pattern.Length; i++) if (block[offset + i] != pattern[i]) return false;
            return true;
        }
        /// <summary>
        /// A launch that fails with an I/O, data, timeout or Win32 error leads to one inspection.
        /// If that inspection finds changes, they are applied and the game is launched one more
        /// time, and a second failure propagates.
        /// </summary>
        internal void LaunchWithRepair(string envelope, Action<UpdateProgress> progress, CancellationToken cancellation = default(CancellationToken)) {
            try { LaunchGame(envelope, cancellation); }
            catch (Exception exception) {
                if (!(exception is IOException || exception is InvalidDataException || exception is TimeoutException || exception is Win32Exception)) throw;
                cancellation.ThrowIfCancellationRequested();
                // If inspection fails with an I/O error, the launch error's message is kept, with
                // the original launch exception attached as the inner exception.
                UpdatePlan plan; try { plan = Inspect(envelope, cancellation); } catch (IOException) { throw new IOException(exception.Message, exception); }
                // If nothing needs repair, the original launch failure is rethrown unchanged.
                if (plan.Changes.Count == 0) throw; Apply(plan, progress, cancellation); LaunchGame(envelope, cancellation);
            }
        }
        internal void LaunchConfiguration() {
            // Starts the configuration tool through the shell, only after the same installation
            // and running-game checks.
            using (AcquireLock()) { ValidateInstallation(); processGuard(Root); var config = Path.Combine(Root, "Config.exe"); CheckAncestors(config); if (!File.Exists(config)) throw new IOException("No se encontró la configuración del juego."); Process.Start(new ProcessStartInfo(config) { WorkingDirectory = Root, UseShellExecute = true }); }
        }
        /// <summary>
        /// Returns false when there is no journal. Otherwise it validates every entry before
        /// touching any file, rolls back unless the phase is committed, and then cleans up.
        /// </summary>
        private bool RecoverCore() {
            SafeWork(); CheckAncestors(Journal); if (!File.Exists(Journal)) return false;
            processGuard(Root);
            // The journal is capped at 4 MiB.
            if (new FileInfo(Journal).Length > 4194304) throw new InvalidDataException("Registro de recuperación inválido.");
            var journal = Object(json.DeserializeObject(File.ReadAllText(Journal, Encoding.UTF8))); Keys(journal, "schema", "phase", "manifest", "entries");
            if (Number(journal, "schema") != 1) throw new InvalidDataException("Registro de recuperación no reconocido.");
            string phase = Text(journal, "phase"); if (phase != "staging" && phase != "applying" && phase != "committed") throw new InvalidDataException("Estado de recuperación inválido.");
            // The manifest stored in the journal is verified again, so entries can only name paths
            // that are in a signed manifest.
            var plan = ReadManifest(Text(journal, "manifest")); var changes = plan.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
            // There must be at least one entry, and no more entries than manifest files.
            var entries = journal["entries"] as object[]; if (entries == null || entries.Length == 0 || entries.Length > changes.Count) throw new InvalidDataException("Registro de archivos inválido.");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each entry must name a distinct manifest path and have a boolean oldExists, with a
            // 64-character hex hash exactly when the file existed. Seed entries cannot have
            // existed, since existing seed files are never changed. The Target and WorkFile calls
            // here only validate paths.
            for (int i = 0; i < entries.Length; i++) { var e = Object(entries[i]); Keys(e, "path", "oldExists", "oldHash"); string path = Text(e, "path"), oldHash = Text(e, "oldHash"); if (!changes.ContainsKey(path) || !names.Add(path) || !(e["oldExists"] is bool) || ((bool)e["oldExists"] ? !Regex.IsMatch(oldHash, @"\A[a-f0-9]{64}\z") : oldHash != "") || (changes[path].Mode == "seed" && (bool)e["oldExists"])) throw new InvalidDataException("Recuperación fuera de los archivos permitidos."); Target(path); WorkFile("stage", i); WorkFile("backup", i); }
            // Rolls back in reverse order so the marker, applied last, is undone first.
            if (phase != "committed") for (int i = entries.Length - 1; i >= 0; i--) {
                var e = Object(entries[i]); string path = Text(e, "path"); var target = Target(path); var backup = WorkFile("backup", i); string oldHash = Text(e, "oldHash"); bool oldExists = (bool)e["oldExists"];
                var current = File.Exists(target) ? Hash(target) : null;
                if (oldExists) {
                    if (current == oldHash) continue;
                    // Restores only from a backup that hashes to the old content, and only over a
                    // target that is missing or holds the new content. Anything else stops with
                    // the journal and recovery files kept.
                    if (!File.Exists(backup) || Hash(backup) != oldHash || (current != null && current != changes[path].Sha256)) throw new IOException("No se puede restaurar automáticamente " + path + ". Se conservaron sus archivos de recuperación.");
                    if (File.Exists(target)) File.Replace(backup, target, null, true); else File.Move(backup, target);
                }
                else if (current != null) {
                    // A file that did not exist before is deleted only if it holds exactly the new
                    // content.
                    if (current != changes[path].Sha256) throw new IOException("Un archivo nuevo cambió; se conservó sin borrar: " + path);
                    File.Delete(target);
                }
                checkpoint("restored:" + i);
            }
            // In the staging phase, valid staged blobs go back into the download cache so a retry
            // does not download them again. Invalid ones are left for Cleanup.
            if (phase == "staging") for (int i = 0; i < entries.Length; i++) {
                string staged = WorkFile("stage", i);
                if (!File.Exists(staged)) continue;
                var file = changes[Text(Object(entries[i]), "path")];
                if (new FileInfo(staged).Length != file.Size || Hash(staged) != file.Sha256) continue;
                var downloaded = DownloadCache(file);
                if (!File.Exists(downloaded)) File.Move(staged, downloaded);
            }
            // Returns true only after rollback and cleanup have finished.
            checkpoint("recovered:before-cleanup"); Cleanup(entries.Length); return true;
        }
        /// <summary>
        /// Deletes the stage and backup files before the journal, so an interrupted cleanup leaves
        /// a journal that recovery can process again.
        /// </summary>
        private void Cleanup(int count) {
            for (int i = 0; i < count; i++) foreach (var folder in new[] { "stage", "backup" }) { var file = WorkFile(folder, i); if (File.Exists(file)) File.Delete(file); }
            foreach (var folder in new[] { "stage", "backup" }) { var path = Path.Combine(Work, folder); CheckAncestors(path); if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0) Directory.Delete(path); }
            CheckAncestors(Journal); if (File.Exists(Journal)) File.Delete(Journal);
            var next = Path.Combine(Work, "journal.next"); CheckAncestors(next); if (File.Exists(next)) File.Delete(next);
            var downloads = Path.Combine(Work, "downloads"); CheckAncestors(downloads); if (Directory.Exists(downloads) && Directory.GetFileSystemEntries(downloads).Length == 0) Directory.Delete(downloads);
            // The work folder is removed only when it is empty, so a pause marker or cached
            // downloads keep it.
            if (Directory.Exists(Work) && Directory.GetFileSystemEntries(Work).Length == 0) Directory.Delete(Work);
        }
    }
}
