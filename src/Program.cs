/*
 * Runs a launcher and updater from the command line. Main parses the options and loads the
 * embedded public key and base pack list. It then does one of three things: a self-test, a verify
 * or check pass that prints a JSON plan without changing files, or the form under a
 * per-installation mutex. SelfUpdater keeps signed descriptors of launcher builds in a hidden
 * folder under the installation root. It verifies them by RSA signature, size and SHA-256, stages
 * each build in a folder named by its hash, and starts it with --launcher-ready. The started child
 * checks itself with ValidateChild, then sets the named event once its form is shown, which ends
 * the parent's LauncherHandoff.Wait.
 */
using System;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace DorsaVan
{
    internal static class Program
    {
        /// <summary>
        /// Reads an embedded text resource by its manifest name. A missing resource throws
        /// InvalidDataException, which Main's catch turns into an error result.
        /// </summary>
        private static string Resource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null) throw new InvalidDataException("El actualizador está incompleto.");
                using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Unlike Resource, a missing build version resource does not throw; it yields a fixed
        /// constant so SelfUpdater always receives some value.
        /// </summary>
        internal static string BuildVersion()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pellaza.BuildVersion.txt"))
            {
                if (stream == null) return "00000000T000000000000Z";
                using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd().Trim();
            }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Declared outside the try so the catch block can still write the failure JSON to the
            // requested file.
            string jsonOutput = null;
            try
            {
                string root = AppDomain.CurrentDomain.BaseDirectory;
                string manifest = null;
                string readyEvent = null;
                bool verifyOnly = false;
                bool checkOnly = false;
                bool testOnly = false;
                // Value-taking options consume the next argument with ++index. When the value is
                // missing, for example a trailing "--root", the guard fails and the argument falls
                // through to the unrecognised-option exception.
                for (int index = 0; index < args.Length; index++)
                {
                    if (args[index] == "--root" && index + 1 < args.Length) root = args[++index];
                    else if (args[index] == "--manifest" && index + 1 < args.Length) manifest = args[++index];
                    else if (args[index] == "--json-output" && index + 1 < args.Length) jsonOutput = args[++index];
                    else if (args[index] == "--verify-only") verifyOnly = true;
                    else if (args[index] == "--check") checkOnly = true;
                    else if (args[index] == "--self-test") testOnly = true;
                    else if (args[index] == "--launcher-ready" && index + 1 < args.Length) readyEvent = args[++index];
                    else throw new ArgumentException("Opción no reconocida: " + args[index]);
                }
                // At most one mode may be set, and --manifest is only legal with --verify-only.
                // For example, "--check --self-test" sums to 2 and is rejected.
                if ((verifyOnly ? 1 : 0) + (checkOnly ? 1 : 0) + (testOnly ? 1 : 0) > 1 ||
                    (manifest != null && !verifyOnly)) throw new ArgumentException("Opciones incompatibles.");

                string publicKey = Resource("Pellaza.PublicKey.xml");
                // Splitting on both CR and LF with RemoveEmptyEntries keeps CRLF line endings from
                // producing empty pack entries.
                string[] basePacks = Resource("Pellaza.BasePacks.txt").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Self-test only proves that the embedded key loads with at least 2048 bits and
                // that every base pack path passes ValidatePath. It resolves no layout and uses no
                // transport.
                if (testOnly)
                {
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                    {
                        rsa.PersistKeyInCsp = false;
                        rsa.FromXmlString(publicKey);
                        if (rsa.KeySize < 2048) throw new Exception("Clave inválida.");
                    }
                    foreach (string packFile in basePacks) UpdaterEngine.ValidatePath(packFile);
                    return Result(jsonOutput, new { ok = true, packAuthentication = true, protectedPacks = basePacks.Length, liveMutation = false }, 0);
                }
                InstallationLayout layout = InstallationLayout.Resolve(root);
                ITransport transport = layout.CreateTransport();
                // In verify mode the manifest file is decoded as strict UTF-8, so invalid bytes
                // throw. In check mode the manifest is fetched through the transport.
                // signedWithHttps is true only in check mode with an HttpsTransport.
                if (verifyOnly || checkOnly)
                {
                    UpdaterEngine engine = new UpdaterEngine(layout.GameRoot, publicKey, basePacks, transport, null, null);
                    if (verifyOnly && manifest == null) throw new ArgumentException("Falta --manifest para la verificación local.");
                    string signed = verifyOnly ? File.ReadAllText(manifest, new UTF8Encoding(false, true)) : engine.FetchManifest(default(CancellationToken));
                    UpdatePlan plan = engine.Inspect(signed, default(CancellationToken));
                    return Result(jsonOutput, new { ok = true, version = plan.Version, changes = plan.Changes.Select(f => f.Path).ToArray(), downloadBytes = plan.DownloadBytes, signedWithHttps = checkOnly && transport is HttpsTransport, liveMutation = false }, 0);
                }
                // GUI mode writes no result file, so --json-output without a check mode is
                // rejected rather than ignored.
                if (jsonOutput != null) throw new ArgumentException("--json-output requiere un modo de comprobación.");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                byte[] rootHash;
                // The root is upper-cased before hashing, so paths differing only in case share a
                // mutex. The hex string without dashes is 64 characters.
                using (SHA256 sha = SHA256.Create()) rootHash = sha.ComputeHash(Encoding.UTF8.GetBytes(layout.InstallationRoot.ToUpperInvariant()));
                string variant = BitConverter.ToString(rootHash).Replace("-", "");
                SelfUpdater selfUpdater = new SelfUpdater(layout.InstallationRoot, publicKey, BuildVersion(), transport);
                // A child is validated before reports or the mutex; if validation fails, the
                // exception goes to the catch and the form never opens.
                if (readyEvent != null) selfUpdater.ValidateChild(readyEvent);
                if (UpdaterEngine.ReportsAllowed(layout.GameRoot, transport)) UpdaterReports.ScheduleFlush(layout.GameRoot);

                // Root and child instances use different mutex names, so a child started by a root
                // instance that still holds its mutex can take its own.
                string mutexName = @"Local\PellazaLauncher-" + (readyEvent == null ? "Root-" : "Child-") + variant;
                using (Mutex mutex = new Mutex(false, mutexName))
                {
                    bool ownsMutex;
                    // WaitOne(0) does not block. An abandoned mutex counts as owned. If another
                    // instance holds it, this one exits quietly with code 0.
                    try { ownsMutex = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { ownsMutex = true; }
                    if (!ownsMutex) return 0;
                    try
                    {
                        using (UpdaterForm form = new UpdaterForm(publicKey, basePacks, layout, transport))
                        {
                            if (readyEvent != null)
                            {
                                // Opens the event the parent created. The Shown handler sets it
                                // once and disposes it, which releases the parent waiting in
                                // LauncherHandoff.Wait.
                                EventWaitHandle ready = EventWaitHandle.OpenExisting(readyEvent);
                                form.Shown += (s, e) => { using (ready) ready.Set(); };
                            }
                            Application.Run(form);
                        }
                    }
                    finally { mutex.ReleaseMutex(); }
                }
                return 0;
            }
            catch (Exception exception)
            {
                // The message box appears only for an argument-less start. With arguments, the
                // JSON on standard output is the report.
                if (args.Length == 0)
                    MessageBox.Show(exception.Message, "Metin2 Pellaza", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return Result(jsonOutput, new { ok = false, error = exception.Message, liveMutation = false }, 1);
            }
        }

        /// <summary>
        /// Serializes the anonymous result object and writes it to the output file as UTF-8 without
        /// BOM when one was given. It always echoes the JSON to the console and returns code as the
        /// exit code.
        /// </summary>
        private static int Result(string output, object value, int code)
        {
            string json = new JavaScriptSerializer().Serialize(value);
            if (output != null) File.WriteAllText(output, json, new UTF8Encoding(false));
            Console.WriteLine(json);
            return code;
        }
    }

    internal static class LauncherHandoff
    {
        /// <summary>
        /// Polls in 100 ms slices until the timeout. It returns only when the event is set while
        /// the process is still alive, and throws as soon as the process has exited. With 8 seconds
        /// this is about 80 polls.
        /// </summary>
        internal static void Wait(Process process, EventWaitHandle ready, TimeSpan timeout)
        {
            if (process == null) throw new IOException("No se pudo abrir el programa.");
            Stopwatch waited = Stopwatch.StartNew();
            do
            {
                // A child that sets the event and then exits at once still counts as a failure,
                // because the next check sees HasExited.
                if (ready.WaitOne(TimeSpan.FromMilliseconds(100)) && !process.HasExited) return;
                if (process.HasExited) throw new IOException("El programa se cerró antes de abrir.");
            } while (waited.Elapsed < timeout);
            throw new TimeoutException("El programa tardó demasiado en abrir.");
        }

        /// <summary>
        /// The "N" GUID format gives 32 hex digits, which is the shape ValidateChild demands. The
        /// event is manual-reset so a set survives until Wait looks. If the name already existed,
        /// the handle is disposed and an IOException thrown, so callers only ever own a fresh
        /// event.
        /// </summary>
        internal static EventWaitHandle NewEvent(string prefix, out string name)
        {
            name = prefix + Guid.NewGuid().ToString("N");
            bool created;
            EventWaitHandle ready = new EventWaitHandle(false, EventResetMode.ManualReset, name, out created);
            if (!created)
            {
                ready.Dispose();
                throw new IOException("No se pudo comprobar el inicio del programa.");
            }
            return ready;
        }
    }

    internal sealed class SelfUpdater
    {
        /// <summary>
        /// Versions are 8 digits, T, 12 digits, Z. Fixed width lets String.CompareOrdinal order
        /// them correctly.
        /// </summary>
        internal const string Exe = "Actualizar-Pellaza.exe", EventPrefix = @"Local\PellazaLauncherReady-", DescriptorUrl = HttpsTransport.UpdateOrigin + "launcher.json", VersionPattern = @"\A[0-9]{8}T[0-9]{12}Z\z";
        internal const int DescriptorLimit = 8192;
        /// <summary>
        /// Envelope keeps the exact signed text so it can be written to disk and re-verified on
        /// every later read.
        /// </summary>
        internal sealed class Descriptor { internal string Version, Sha256, Envelope; internal long Size; }

        /// <summary>
        /// The serializer limits envelopes to DescriptorLimit characters and nesting depth to 8.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = DescriptorLimit, RecursionLimit = 8 };
        private readonly string key, root, builtVersion, running;
        private readonly ITransport transport;
        private string DirectoryPath { get { return Path.Combine(root, ".pellaza-launcher"); } }
        private string ActivePath { get { return Path.Combine(DirectoryPath, "active.json"); } }
        private string PreviousPath { get { return Path.Combine(DirectoryPath, "previous.json"); } }

        internal SelfUpdater(string root, string key, string builtVersion, ITransport transport)
        {
            // Trailing separators are removed so Path.Combine(root, Exe) compares exactly with the
            // running path. This also keeps a trailing backslash from escaping the closing quote
            // in the child's --root argument.
            this.root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            this.key = key;
            this.builtVersion = builtVersion;
            this.transport = transport;
            running = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// The envelope must be a JSON object with exactly payload and signature, both base64. The
        /// signature is checked with SHA-256 over the raw payload bytes. The payload must then be
        /// strict UTF-8 JSON with exactly the five listed keys.
        /// </summary>
        internal Descriptor ReadDescriptor(string envelope)
        {
            if (string.IsNullOrEmpty(envelope) || envelope.Length > DescriptorLimit) throw new InvalidDataException("La versión del actualizador no es válida.");
            Dictionary<string, string> signed = json.Deserialize<Dictionary<string, string>>(envelope);
            if (signed == null || signed.Count != 2 || !signed.ContainsKey("payload") || !signed.ContainsKey("signature")) throw new InvalidDataException("La actualización del lanzador no tiene firma.");
            byte[] payload = Convert.FromBase64String(signed["payload"]), signature = Convert.FromBase64String(signed["signature"]);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key);
                if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("La firma del actualizador no es válida.");
            }
            Dictionary<string, object> value = json.DeserializeObject(new UTF8Encoding(false, true).GetString(payload)) as Dictionary<string, object>;
            // object.Equals compares boxed values, so kind must be that exact string and schema
            // must deserialize to the integer 1.
            if (value == null || value.Count != 5 || !new[] { "kind", "schema", "version", "size", "sha256" }.All(value.ContainsKey) ||
                !object.Equals(value["kind"], "pellaza-launcher") || !object.Equals(value["schema"], 1)) throw new InvalidDataException("La actualización del lanzador no es compatible.");
            string version = value["version"] as string, hash = value["sha256"] as string;
            // Only int or long sizes are accepted. Any other type becomes 0, which then fails the
            // range of 64 bytes to 64 MiB.
            long size = value["size"] is int || value["size"] is long ? Convert.ToInt64(value["size"], CultureInfo.InvariantCulture) : 0;
            if (version == null || !Regex.IsMatch(version, VersionPattern) || hash == null || !Regex.IsMatch(hash, @"\A[a-f0-9]{64}\z") || size < 64 || size > 67108864)
                throw new InvalidDataException("Los datos del nuevo actualizador no son válidos.");
            return new Descriptor { Version = version, Sha256 = hash, Size = size, Envelope = envelope };
        }

        private string GetVersionDirectory(Descriptor version) { return Path.Combine(DirectoryPath, version.Sha256); }
        private string GetVersionExe(Descriptor version) { return Path.Combine(GetVersionDirectory(version), Exe); }

        /// <summary>
        /// The cheap checks come first: exact length, then the two fixed header bytes. A wrong file
        /// is usually rejected before the full SHA-256 is computed and compared with the descriptor
        /// hash.
        /// </summary>
        private static bool Matches(string file, Descriptor version)
        {
            UpdaterEngine.CheckAncestors(file);
            if (!File.Exists(file) || new FileInfo(file).Length != version.Size) return false;
            using (FileStream signature = File.OpenRead(file)) if (signature.ReadByte() != 0x4d || signature.ReadByte() != 0x5a) return false;
            return UpdaterEngine.Hash(file) == version.Sha256;
        }

        /// <summary>
        /// Returns null when the file is absent. The length is checked before reading so an
        /// oversized file is never loaded, and every read re-verifies the signature.
        /// </summary>
        private Descriptor ReadFile(string path)
        {
            UpdaterEngine.CheckAncestors(path);
            if (!File.Exists(path)) return null;
            if (new FileInfo(path).Length > DescriptorLimit) throw new InvalidDataException("La versión guardada del actualizador no es válida.");
            return ReadDescriptor(File.ReadAllText(path, new UTF8Encoding(false, true)));
        }

        /// <summary>
        /// Writes a uniquely named sibling temp file with CreateNew and write-through, flushing to
        /// disk before Replace or Move. Readers therefore see either the old or the new file. The
        /// finally removes the temp only if the rename did not consume it.
        /// </summary>
        private static void WriteAtomic(string path, string text)
        {
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            UpdaterEngine.CheckAncestors(path);
            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                using (FileStream file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    file.Write(bytes, 0, bytes.Length);
                    file.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temp, path, null, true);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// The token is checked before and after because a transport without ICancellableTransport
        /// cannot be stopped mid-download.
        /// </summary>
        private void Download(Uri uri, string destination, long size, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            ICancellableTransport cancellable = transport as ICancellableTransport;
            if (cancellable != null) cancellable.Download(uri, destination, size, null, cancellation);
            else transport.Download(uri, destination, size, null);
            cancellation.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// A 404 means no launcher descriptor is published, and null is returned instead of an
        /// error. The temp download is deleted in every case. The size argument is -1 rather than
        /// an expected length.
        /// </summary>
        private Descriptor DownloadDescriptor(CancellationToken cancellation)
        {
            string temporary = Path.Combine(DirectoryPath, Guid.NewGuid().ToString("N") + ".download");
            try
            {
                Download(new Uri(DescriptorUrl), temporary, -1, cancellation);
                return ReadFile(temporary);
            }
            catch (WebException exception)
            {
                using (HttpWebResponse response = exception.Response as HttpWebResponse)
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound) return null;
                throw;
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// A build already present with the right size and hash is not downloaded again. A new
        /// download is verified before it replaces the executable. signed.json is written beside
        /// the executable because ValidateChild reads it from there.
        /// </summary>
        private void Stage(Descriptor version, CancellationToken cancellation)
        {
            string directory = GetVersionDirectory(version), executable = GetVersionExe(version);
            UpdaterEngine.CheckAncestors(directory);
            Directory.CreateDirectory(directory);
            if (!Matches(executable, version))
            {
                string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".download");
                try
                {
                    Download(new Uri(HttpsTransport.UpdateOrigin + "blobs/" + version.Sha256), temporary, version.Size, cancellation);
                    if (!Matches(temporary, version)) throw new InvalidDataException("La descarga del actualizador está dañada.");
                    UpdaterEngine.CheckAncestors(executable);
                    if (File.Exists(executable)) File.Replace(temporary, executable, null, true);
                    else File.Move(temporary, executable);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            WriteAtomic(Path.Combine(directory, "signed.json"), version.Envelope);
        }

        /// <summary>
        /// Returns false at once unless this process is the root copy of the executable, so staged
        /// copies never hand off again. Returns true only after a child has started and signalled
        /// ready.
        /// </summary>
        internal bool TryHandoff(Action<Exception> report, CancellationToken cancellation = default(CancellationToken))
        {
            cancellation.ThrowIfCancellationRequested();
            if (!String.Equals(running, Path.Combine(root, Exe), StringComparison.OrdinalIgnoreCase)) return false;
            UpdaterEngine.CheckAncestors(DirectoryPath);
            Directory.CreateDirectory(DirectoryPath);
            string lockPath = Path.Combine(DirectoryPath, "update.lock");
            UpdaterEngine.CheckAncestors(lockPath);
            // The lock file is opened with FileShare.None, so a second concurrent updater fails to
            // open it and cannot interleave staging or descriptor writes.
            using (new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Descriptor active = null, previous = null;
                // Unreadable or badly signed saved descriptors are reported and treated as absent.
                try { active = ReadFile(ActivePath); } catch (Exception exception) { report(exception); }
                try { previous = ReadFile(PreviousPath); } catch (Exception exception) { report(exception); }
                // The floor is the greater of the active version and the built version. If active
                // is newer than the build, a published descriptor older than active is ignored.
                string floor = active != null && String.CompareOrdinal(active.Version, builtVersion) > 0 ? active.Version : builtVersion;
                Descriptor latest = null;
                string attempted = null;
                try
                {
                    latest = DownloadDescriptor(cancellation);
                    // A descriptor with the same version as active but a different hash is
                    // refused, so a version string cannot be reused for another binary.
                    if (latest != null && String.CompareOrdinal(latest.Version, floor) >= 0 && (active == null || latest.Version != active.Version || latest.Sha256 == active.Sha256))
                    {
                        // If the running file already is the latest build, control falls through
                        // to the fallbacks, which return false on a match.
                        if (!Matches(running, latest))
                        {
                            attempted = latest.Sha256;
                            Stage(latest, cancellation);
                            Start(latest, cancellation);
                            try
                            {
                                // previous is replaced only when the hash changes, so restaging
                                // the same build never overwrites previous with active.
                                // Bookkeeping errors are only reported because the child is
                                // already running.
                                if (active != null && active.Sha256 != latest.Sha256) WriteAtomic(PreviousPath, active.Envelope);
                                WriteAtomic(ActivePath, latest.Envelope);
                            }
                            catch (Exception exception) { report(exception); }
                            return true;
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Cancellation escapes as OperationCanceledException instead of being reported
                    // as an update failure.
                    cancellation.ThrowIfCancellationRequested();
                    report(exception);
                }
                cancellation.ThrowIfCancellationRequested();
                // Candidates are active and then previous. Each must not be older than the built
                // version and must not be the hash that just failed. Duplicates by hash keep the
                // first, so active wins.
                IEnumerable<Descriptor> fallbacks =
                    new[] { active, previous }.Where(v => v != null && String.CompareOrdinal(v.Version, builtVersion) >= 0 && attempted != v.Sha256).GroupBy(v => v.Sha256).Select(group => group.First());
                foreach (Descriptor fallback in fallbacks)
                {
                    try
                    {
                        // When the running launcher is already this build, it keeps running in
                        // place.
                        if (Matches(running, fallback)) return false;
                        Start(fallback, cancellation); return true;
                    }
                    catch (Exception exception) { cancellation.ThrowIfCancellationRequested(); report(exception); }
                }
            }
            return false;
        }

        /// <summary>
        /// The staged executable is verified again before starting. It runs with the installation
        /// root as its working directory and the fresh event name. If it does not signal within 8
        /// seconds it is killed if still alive, ignoring InvalidOperationException, and the error
        /// is rethrown.
        /// </summary>
        private void Start(Descriptor descriptor, CancellationToken cancellation)
        {
            string executable = GetVersionExe(descriptor);
            if (!Matches(executable, descriptor)) throw new InvalidDataException("El actualizador guardado está incompleto.");
            string name;
            using (EventWaitHandle ready = LauncherHandoff.NewEvent(EventPrefix, out name))
            {
                ProcessStartInfo info = new ProcessStartInfo(executable, "--root \"" + root + "\" --launcher-ready " + name) { UseShellExecute = false, WorkingDirectory = root };
                cancellation.ThrowIfCancellationRequested();
                using (Process process = Process.Start(info))
                    try { LauncherHandoff.Wait(process, ready, TimeSpan.FromSeconds(8)); }
                    catch { try { if (process != null && !process.HasExited) process.Kill(); } catch (InvalidOperationException) { } throw; }
            }
        }

        /// <summary>
        /// The event name must be the prefix plus 32 lowercase hex digits. The running executable
        /// must sit exactly at the path derived from the hash in its neighbouring signed.json under
        /// this root. Its size, header bytes and hash must also match that descriptor.
        /// </summary>
        internal void ValidateChild(string readyEvent)
        {
            if (!Regex.IsMatch(readyEvent, @"\ALocal\\PellazaLauncherReady-[a-f0-9]{32}\z")) throw new InvalidDataException("Inicio del actualizador no reconocido.");
            string directory = Path.GetDirectoryName(running);
            Descriptor active = ReadFile(Path.Combine(directory, "signed.json"));
            if (active == null || !String.Equals(running, GetVersionExe(active), StringComparison.OrdinalIgnoreCase) || !Matches(running, active))
                throw new InvalidDataException("El actualizador instalado no supera la comprobación.");
        }
    }
}
