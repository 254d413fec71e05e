/*
 * Queues error and performance reports as small JSON files under the local application data folder
 * and checks them again when they are read back. It posts them one at a time to a fixed ingest
 * endpoint and keeps the server's receipts in a bounded in-memory table. Record queues a report
 * only when privacy.json allows it. FlushAsync sends only if the installation's
 * reporting-endpoint.txt names Endpoint; it lets one flush run at a time and runs the blocking
 * send on a worker thread. PrepareEndpoint creates that file, or upgrades it only when it holds
 * the exact legacy marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DorsaVan;

internal static class UpdaterReports
{
    /// <summary>
    /// Used both as the POST target and as the exact trimmed text that reporting-endpoint.txt must
    /// hold.
    /// </summary>
    internal const string Endpoint = "https://game.example/reportes/?api=ingest";
    /// <summary>
    /// Compared byte for byte, trailing newline included, so a file that differs in any byte, such
    /// as a CRLF ending, does not count as legacy.
    /// </summary>
    static readonly byte[] LegacyEndpointMarker = Encoding.UTF8.GetBytes("https://legacy-game.example/reportes/?api=ingest\n");
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pellaza");
    static readonly string Queue = Path.Combine(Root, "report-queue");
    /// <summary>
    /// Version allows 1 to 48 characters, starting with a letter or digit; Code allows 2 to 40
    /// characters, starting with an uppercase letter; Id only matches the lowercase "D" form of a
    /// version-4 GUID, which Record uses for queue file names.
    /// </summary>
    static readonly Regex Version = new Regex(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,47}\z", RegexOptions.CultureInvariant);
    static readonly Regex Code = new Regex(@"\A[A-Z][A-Z0-9_]{1,39}\z", RegexOptions.CultureInvariant);
    static readonly Regex Id = new Regex(@"\A[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Allow-list for the optional "file" field, compared by ordinal, so case must match exactly.
    /// </summary>
    static readonly HashSet<string> Files = new HashSet<string>(new[] { "Metin2.exe", "Actualizar-Pellaza.exe", "D3DCompiler_43.dll", "D3DX9_43.dll", "pellaza-version.txt", "root.pck", "ETC.pck", "uiscript.pck", "locale.pck" }, StringComparer.Ordinal);
    static readonly SemaphoreSlim Sending = new SemaphoreSlim(1, 1);
    static readonly object ReceiptLock = new object();
    /// <summary>
    /// Holds the Receipts keys in insertion order so the oldest can be evicted. Both collections
    /// are read and written only under ReceiptLock.
    /// </summary>
    static readonly Queue<string> ReceiptOrder = new Queue<string>();
    static readonly Dictionary<string, string> Receipts = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Returns null without parsing when the file is longer than maximum bytes. Open, read and
    /// deserialization exceptions go to the caller.
    /// </summary>
    static Dictionary<string, object> Read(string path, int maximum)
    {
        using (FileStream stream = File.OpenRead(path))
        {
            if (stream.Length > maximum) return null;
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                return new JavaScriptSerializer { MaxJsonLength = maximum, RecursionLimit = 6 }
                    .Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
        }
    }

    static bool Enabled(string kind)
    {
        try
        {
            // Any failure to read or parse privacy.json, a missing key, or a non-boolean value
            // turns reporting off.
            var value = Read(Path.Combine(Root, "privacy.json"), 256);
            object enabled;
            // "error" reads the "errors" key; every other kind, "performance" included, reads
            // "performance".
            return value != null && value.TryGetValue(kind == "error" ? "errors" : "performance", out enabled) && enabled is bool ? (bool)enabled : false;
        }
        catch (Exception) { return false; }
    }

    static bool MatchesEndpoint(string folder)
    {
        if (String.IsNullOrEmpty(folder)) return false;
        try
        {
            string path = Path.Combine(folder, "reporting-endpoint.txt");
            UpdaterEngine.CheckAncestors(path);
            // The length is checked before reading. Trim lets the trailing newline written by
            // PrepareEndpoint pass. Any exception, including one from CheckAncestors, counts as no
            // match.
            return new FileInfo(path).Length <= 256 && File.ReadAllText(path, Encoding.UTF8).Trim() == Endpoint;
        }
        catch (Exception) { return false; }
    }

    static bool MatchesLegacyEndpoint(string path)
    {
        // Exceptions are not caught here; PrepareEndpoint turns IOException and
        // UnauthorizedAccessException into false.
        return new FileInfo(path).Length == LegacyEndpointMarker.Length &&
            File.ReadAllBytes(path).SequenceEqual(LegacyEndpointMarker);
    }

    /// <summary>
    /// Returns true when the file already matches or was written. Returns false for a blank path,
    /// an existing file that is neither current nor legacy, a directory at the endpoint path, a
    /// missing installation folder, or an I/O or access error.
    /// </summary>
    internal static bool PrepareEndpoint(string installation)
    {
        if (String.IsNullOrWhiteSpace(installation)) return false;
        string endpoint = Path.Combine(installation, "reporting-endpoint.txt");
        // The name is unique per call, and CreateNew refuses to overwrite a file that already
        // exists.
        string temporary = Path.Combine(installation, ".endpoint-" + Guid.NewGuid().ToString("N") + ".tmp");
        bool createdTemporary = false;
        try
        {
            UpdaterEngine.CheckAncestors(endpoint);
            bool exists = File.Exists(endpoint);
            if (exists)
            {
                if (MatchesEndpoint(installation)) return true;
                if (!MatchesLegacyEndpoint(endpoint)) return false;
            }
            else
            {
                if (Directory.Exists(endpoint) || !Directory.Exists(installation)) return false;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(Endpoint + "\n");
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                // Set only after the open succeeds, so the finally block deletes only a file this
                // call created.
                createdTemporary = true;
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the file is renamed into place.
                stream.Flush(true);
            }

            // Checks run again just before the swap, because the file may have changed since the
            // first check. If the legacy file changed, or the move or replace throws IOException
            // (for example because another process created the file first), the result is whether
            // the file now holds the current endpoint.
            try
            {
                UpdaterEngine.CheckAncestors(endpoint);
                UpdaterEngine.CheckAncestors(temporary);
                if (exists)
                {
                    if (!MatchesLegacyEndpoint(endpoint)) return MatchesEndpoint(installation);
                    File.Replace(temporary, endpoint, null, true);
                }
                else File.Move(temporary, endpoint);
            }
            catch (IOException) { return MatchesEndpoint(installation); }
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        finally
        {
            try
            {
                // After a successful move or replace the temporary file no longer exists, so this
                // removes only leftovers.
                if (createdTemporary && File.Exists(temporary)) File.Delete(temporary);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    internal static string ReceiptFor(string reportId)
    {
        if (reportId == null) return null;
        string receipt;
        lock (ReceiptLock) return Receipts.TryGetValue(reportId, out receipt) ? receipt : null;
    }

    static void SaveReceipt(string reportId, string receipt)
    {
        lock (ReceiptLock)
        {
            // A repeated id keeps its original place in the eviction order. The loop that follows
            // drops the oldest ids until 64 remain.
            if (!Receipts.ContainsKey(reportId)) ReceiptOrder.Enqueue(reportId);
            Receipts[reportId] = receipt;
            while (ReceiptOrder.Count > 64) Receipts.Remove(ReceiptOrder.Dequeue());
        }
    }

    internal static string ParseReceipt(int status, string body)
    {
        // Only 200 and 201 are accepted, with a body of at most 256 characters.
        if (body == null || body.Length > 256 || (status != 200 && status != 201)) return null;
        try
        {
            // An ingest receipt is exactly {"id","duplicate"}.
            var decoded = new JavaScriptSerializer { MaxJsonLength = 256, RecursionLimit = 5 }
                .Deserialize<Dictionary<string, object>>(body);
            object receipt, duplicate;
            // duplicate must be true for 200 and false for 201. The id must be "OXI-" followed by
            // 1 to 15 digits with no leading zero, such as "OXI-42".
            return decoded != null && decoded.Count == 2 &&
                decoded.TryGetValue("id", out receipt) && receipt is string &&
                decoded.TryGetValue("duplicate", out duplicate) && duplicate is bool &&
                (bool)duplicate == (status == 200) &&
                Regex.IsMatch((string)receipt, @"\AOXI-[1-9][0-9]{0,14}\z") ? (string)receipt : null;
        }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Returns the new report id, or null when error reporting is off, the code fails its pattern,
    /// or anything throws. An invalid version becomes "unknown", and a file outside the allow-list
    /// is dropped from the report.
    /// </summary>
    internal static string Record(string code, string version, string file = null)
    {
        if (!Enabled("error") || code == null || !Code.IsMatch(code)) return null;
        try
        {
            Directory.CreateDirectory(Queue);
            string id = Guid.NewGuid().ToString("D");
            var value = new Dictionary<string, object> {
                { "id", id }, { "kind", "error" }, { "source", "updater" },
                { "version", version != null && Version.IsMatch(version) ? version : "unknown" }, { "code", code }
            };
            if (file != null && Files.Contains(file)) value.Add("file", file);
            // Sorted oldest first. All but the newest 99 are pruning candidates: with 105 queued
            // files, the 6 oldest are candidates. Only files named by a valid id are deleted.
            var files = new DirectoryInfo(Queue).GetFiles("*.json").OrderBy(x => x.LastWriteTimeUtc).ToArray();
            foreach (var obsolete in files.Take(Math.Max(0, files.Length - 99)))
            {
                if (Id.IsMatch(Path.GetFileNameWithoutExtension(obsolete.Name))) obsolete.Delete();
            }
            // The JSON is first written with a .tmp extension, which the *.json listings skip, and
            // then renamed.
            string destination = Path.Combine(Queue, id + ".json"), temporary = destination + ".tmp";
            try
            {
                File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(value), new UTF8Encoding(false));
                File.Move(temporary, destination);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            return id;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Rebuilds the report from known keys only and returns null on any mismatch; the id must equal
    /// the file name. Exceptions from Read go to the caller.
    /// </summary>
    static Dictionary<string, object> Validate(string path)
    {
        var value = Read(path, 2048);
        if (value == null || !new[] { "id", "kind", "source", "version", "code" }.All(value.ContainsKey)) return null;
        string id = value["id"] as string, kind = value["kind"] as string, source = value["source"] as string, version = value["version"] as string, code = value["code"] as string;
        if (id == null || !Id.IsMatch(id) || Path.GetFileNameWithoutExtension(path) != id || (source != "client" && source != "updater") || version == null || !Version.IsMatch(version) || code == null || !Code.IsMatch(code)) return null;
        var valid = new Dictionary<string, object> { { "id", id }, { "kind", kind }, { "source", source }, { "version", version }, { "code", code } };
        object optional;
        if (kind == "error")
        {
            // An error report must have exactly the five fields, or six when "file" is present.
            if (value.Count != (value.ContainsKey("file") ? 6 : 5)) return null;
            if (value.TryGetValue("file", out optional))
            {
                if (!(optional is string) || !Files.Contains((string)optional)) return null;
                valid.Add("file", optional);
            }
        }
        else if (kind == "performance")
        {
            // A performance report needs exactly one extra key, "value", holding an int. Allowed
            // ranges are FPS 1–1000, LOAD_MS 1–600000, and CRASH exactly 1.
            if (value.Count != 6 || !value.TryGetValue("value", out optional) || !(optional is int)) return null;
            int measured = (int)optional;
            if (!((code == "FPS" && measured >= 1 && measured <= 1000) || (code == "LOAD_MS" && measured >= 1 && measured <= 600000) || (code == "CRASH" && measured == 1))) return null;
            valid.Add("value", measured);
        }
        else return null;
        return valid;
    }

    /// <summary>
    /// Returns a cached receipt at once. The receipt and endpoint checks are repeated after taking
    /// the semaphore, because another flush may have sent the report meanwhile. With a null
    /// reportId the result is always null.
    /// </summary>
    internal static async Task<string> FlushAsync(string installation = null, string reportId = null)
    {
        string receipt = ReceiptFor(reportId);
        if (receipt != null || !MatchesEndpoint(installation)) return receipt;
        await Sending.WaitAsync().ConfigureAwait(false);
        try
        {
            receipt = ReceiptFor(reportId);
            if (receipt == null && MatchesEndpoint(installation))
                await Task.Run(delegate() { Flush(reportId); }).ConfigureAwait(false);
            return ReceiptFor(reportId);
        }
        finally { Sending.Release(); }
    }

    static void Flush(string reportId)
    {
        try
        {
            if (!Directory.Exists(Queue)) return;
            // The requested report goes first, but the batch is still capped at 12. If its file is
            // missing, the open throws IOException and the loop moves on.
            string prioritized = reportId != null && Id.IsMatch(reportId) ? Path.Combine(Queue, reportId + ".json") : null;
            var paths = Directory.EnumerateFiles(Queue, "*.json").Where(p => p != prioritized).Take(12);
            if (prioritized != null) paths = new[] { prioritized }.Concat(paths).Take(12);
            foreach (string path in paths)
            {
                Dictionary<string, object> report;
                try { report = Validate(path); }
                catch (IOException) { continue; }
                catch (InvalidOperationException) { continue; }
                catch (ArgumentException) { continue; }
                // The privacy setting is checked again at send time, so reports from an opted-out
                // kind stay queued and are not sent.
                if (report == null || !Enabled((string)report["kind"])) continue;
                var request = (HttpWebRequest)WebRequest.Create(Endpoint);
                request.Method = "POST"; request.ContentType = "application/json";
                // A redirect is not followed; its 3xx status fails the 2xx check below, which
                // stops the batch. Connect and read timeouts are 3.5 seconds each.
                request.AllowAutoRedirect = false;
                request.Timeout = request.ReadWriteTimeout = 3500;
                byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(report));
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var responseStream = response.GetResponseStream())
                {
                    if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300 ||
                        responseStream == null) break;
                    // The buffer is one byte over the 256 limit; if it fills, the body is too long
                    // and the batch stops.
                    var buffer = new byte[257];
                    int total = 0, read;
                    while (total < buffer.Length && (read = responseStream.Read(buffer, total, buffer.Length - total)) > 0) total += read;
                    if (total >= buffer.Length) break;
                    string receipt = ParseReceipt((int)response.StatusCode, Encoding.UTF8.GetString(buffer, 0, total));
                    if (receipt == null) break;
                    // The queued file is deleted only after its receipt is stored. The loop
                    // returns once the requested report has been sent.
                    SaveReceipt((string)report["id"], receipt);
                    File.Delete(path);
                    if (prioritized == path) return;
                }
            }
        }
        catch (IOException) { }
        catch (WebException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Fire-and-forget: callers cannot await it, and every exception is swallowed so none escapes
    /// an async void method.
    /// </summary>
    internal static async void ScheduleFlush(string installation)
    {
        try { await FlushAsync(installation).ConfigureAwait(false); }
        catch (Exception) { }
    }
}

namespace DorsaVan
{
    internal interface ITransport
    {
        void Download(Uri uri, string destination, long expectedSize, Action<long, long> progress);
    }

    /// <summary>
    /// Adds an overload of Download that also takes a CancellationToken.
    /// </summary>
    internal interface ICancellableTransport : ITransport
    {
        void Download(Uri uri, string destination, long expectedSize, Action<long, long> progress, CancellationToken cancellation);
    }
}
