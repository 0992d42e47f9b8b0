/*
 * Installs a replacement texture pack from a ZIP and applies release updates to an installed
 * package. Both follow the same pattern: verify, stage, then swap, with a journal on disk so an
 * interrupted swap can be recovered. For textures, Install holds a named mutex, runs Recover for
 * any earlier interrupted swap, unpacks and checks the archive with Extract into a hidden stage
 * beside textures/replacement, then lets Commit journal and swap the folders. For updates, Check
 * picks an offer from a feed, DownloadAndStage fetches and verifies the archive into a
 * .precog-update folder, and Apply journals the changed files before Finish moves them in. Both
 * sides share CheckEntries' ZIP rules and compare SHA-256 digests as lowercase hex strings.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace PrecogEdition
{
    /// <summary>
    /// One release file as the manifest lists it: path is relative to the package with forward
    /// slashes, and sha256 is compared by ordinal equality with lowercase hex digests, so only
    /// lowercase values can match. bytes is the exact size Save enforces when the file is
    /// extracted.
    /// </summary>
    public sealed class ReleaseFile
    {
        public string path;
        public string sha256;
        public long bytes;
    }

    /// <summary>
    /// Filled from release-manifest.json by JavaScriptSerializer, so each field name is the JSON
    /// key. Verify accepts only format 1, a matching product and game hash, passed build and
    /// startup flags, and exe and dll hashes that also appear in files.
    /// </summary>
    public sealed class ReleaseManifest
    {
        public int format;
        public string product;
        public string version;
        public string game_xbe_sha1;
        public bool build_passed;
        public bool windows_startup_passed;
        public string verified_exe_sha256;
        public string verified_dll_sha256;
        public List<ReleaseFile> files;
    }

    /// <summary>
    /// One entry of the update feed. Check matches from_version against the installed manifest's
    /// version. DownloadAndStage checks the downloaded archive against bytes and sha256, and checks
    /// the release manifest inside it against manifest_sha256.
    /// </summary>
    public sealed class UpdateOffer
    {
        public string from_version;
        public string version;
        public string archive;
        public string sha256;
        public long bytes;
        public string manifest_sha256;
        public string url;
        public string release_url;
    }

    /// <summary>
    /// One journaled file change. existed is false and old_hash null when the file was absent
    /// before the update. Finish uses these to tell an untouched file from one changed by something
    /// else.
    /// </summary>
    public sealed class UpdateRecord
    {
        public string path;
        public bool existed;
        public string old_hash;
        public string new_hash;
    }

    public sealed class UpdateJournal
    {
        public List<UpdateRecord> files;
    }

    public static class HdPack
    {
        /// <summary>
        /// A texture path below the prefix: a menus or precog-hd folder, then width x height, 16
        /// lowercase hex digits and a number, ending in .dds.
        /// </summary>
        private static readonly Regex Texture = new Regex(
            @"^(menus|precog-hd)/\d+x\d+_[0-9a-f]{16}_\d+\.dds$",
            RegexOptions.CultureInvariant);
        private const string Prefix = "textures/replacement/";
        /// <summary>
        /// Commit copies this file from the installed pack over the new pack's copy, so the current
        /// version of it survives a pack change.
        /// </summary>
        private const string Font =
            "menus/256x256_82e978aa633dd490_12.dds";
        /// <summary>
        /// Lives in the textures folder and holds two lines, the stage folder name and the backup
        /// folder name, while Commit swaps folders.
        /// </summary>
        private const string Journal = "precog-install.pending";
        /// <summary>
        /// Cap on the summed declared sizes of all pack entries: 64 GiB, which is 68,719,476,736
        /// bytes.
        /// </summary>
        private const long Limit = 64L * 1024 * 1024 * 1024;

        /// <summary>
        /// Maps a full ZIP entry name to its path inside the replacement folder and throws for
        /// anything else. For example, textures/replacement/precog-hd/manifest.json returns
        /// precog-hd/manifest.json. Extract calls it once while checking entries and again to build
        /// each target path.
        /// </summary>
        public static string Relative(string name)
        {
            if (!name.StartsWith(Prefix, StringComparison.Ordinal)) {
                throw new InvalidDataException(
                    "Unexpected texture path: " + name);
            }
            var inner = name.Substring(Prefix.Length);
            if (inner != "precog-hd/manifest.json" &&
                !Texture.IsMatch(inner)) {
                throw new InvalidDataException(
                    "Invalid texture path: " + name);
            }
            return inner;
        }

        private static void NoLinks(string path)
        {
            // Walks from the given folder up through every ancestor to the drive root. Missing
            // folders are skipped, so this can run before a path is created.
            for (DirectoryInfo d = new DirectoryInfo(path); d != null;
                 d = d.Parent) {
                if (d.Exists && (d.Attributes &
                    FileAttributes.ReparsePoint) != 0) {
                    throw new IOException(
                        "Texture installation cannot use linked folders: " +
                        d.FullName);
                }
            }
        }

        /// <summary>
        /// Recursively copies the current pack's files into the stage. A file the stage already has
        /// is not overwritten, so the new pack wins and user-added files that the new pack lacks
        /// are carried over.
        /// </summary>
        private static void CopyExtras(string source, string target)
        {
            if (!Directory.Exists(source)) {
                return;
            }
            // The source is checked for links before copying, and each file is checked again
            // below, so a linked file or folder stops the copy with an IOException.
            NoLinks(source);
            Directory.CreateDirectory(target);
            foreach (string f in Directory.GetFiles(source)) {
                if ((File.GetAttributes(f) &
                    FileAttributes.ReparsePoint) != 0) {
                    throw new IOException(
                        "Linked texture file is not supported.");
                }
                string t = Path.Combine(target, Path.GetFileName(f));
                if (!File.Exists(t)) {
                    File.Copy(f, t);
                }
            }
            foreach (string d in Directory.GetDirectories(source)) {
                CopyExtras(d, Path.Combine(target, Path.GetFileName(d)));
            }
        }

        /// <summary>
        /// Builds a map from full ZIP entry name to expected SHA-256 from SHA256SUMS.txt. Each line
        /// must be 64 lowercase hex digits, two spaces, then the name.
        /// </summary>
        private static Dictionary<string, string> Checksums(
            ZipArchive zip)
        {
            var entry = zip.GetEntry("SHA256SUMS.txt");
            // The 8 MiB cap bounds how much of an untrusted entry is read into memory.
            if (entry == null || entry.Length > 8L * 1024 * 1024) {
                throw new InvalidDataException(
                    "Select a Precog HD texture ZIP containing " +
                    "SHA256SUMS.txt.");
            }
            var table = new Dictionary<string, string>(
                StringComparer.Ordinal);
            using (StreamReader r = new StreamReader(entry.Open())) {
                string line;
                while ((line = r.ReadLine()) != null) {
                    if (!Regex.IsMatch(line, @"^[0-9a-f]{64}  [^\r\n]+$")) {
                        throw new InvalidDataException(
                            "Invalid checksum record.");
                    }
                    // The name starts after the 64-digit hash and the two spaces, at index 66.
                    string n = line.Substring(66);
                    // A repeated name is refused rather than letting the later record silently
                    // replace the earlier one.
                    if (table.ContainsKey(n)) {
                        throw new InvalidDataException(
                            "Duplicate checksum record.");
                    }
                    table.Add(n, line.Substring(0, 64));
                }
            }
            return table;
        }

        /// <summary>
        /// Refuses an archive with too many, duplicate, unsafe or linked entries before anything
        /// is written. ReleaseUpdate applies the same rules to update archives.
        /// </summary>
        internal static void CheckEntries(ZipArchive zip)
        {
            // Rejects the archive up front; nothing is extracted until every entry passes.
            if (zip.Entries.Count > 20000) {
                throw new InvalidDataException("Too many ZIP entries.");
            }
            // Names are compared without case, since two entries that differ only in case would
            // land on the same file on a case-insensitive file system.
            var names = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var e in zip.Entries) {
                if (!names.Add(e.FullName)) {
                    throw new InvalidDataException("Duplicate ZIP entry.");
                }
                // Rejects backslashes, absolute paths, drive or stream colons, and any . or ..
                // segment, so no entry can point outside its target folder.
                if (e.FullName.Contains("\\") ||
                    e.FullName.StartsWith("/") ||
                    e.FullName.Contains(":") ||
                    e.FullName.Split('/').Any(
                        p => p == ".." || p == ".")) {
                    throw new InvalidDataException("Unsafe ZIP entry.");
                }
                // The high 16 bits hold Unix mode bits, and a file type of 0xA000 in them marks a
                // symbolic link.
                if (((e.ExternalAttributes >> 16) & 0xF000) == 0xA000) {
                    throw new InvalidDataException(
                        "Linked ZIP entries are not supported.");
                }
            }
        }

        /// <summary>
        /// Verifies the pack and unpacks it into stage, which must not exist yet. On failure the
        /// partly written stage stays on disk; Install's finally removes it.
        /// </summary>
        public static void Extract(string archive, string stage,
            Action<string> progress, CancellationToken cancel)
        {
            if (Directory.Exists(stage)) {
                throw new IOException("Staging directory already exists.");
            }
            // Only the stage's parent chain can be checked here, because the stage itself must not
            // exist yet.
            NoLinks(Path.GetDirectoryName(stage));
            using (ZipArchive zip = ZipFile.OpenRead(archive)) {
                CheckEntries(zip);
                var sums = Checksums(zip);
                // Directory entries are left out, and entries outside the replacement prefix are
                // ignored, including SHA256SUMS.txt.
                var entries = zip.Entries.Where(
                    e => e.FullName.StartsWith(Prefix,
                        StringComparison.Ordinal) &&
                    !e.FullName.EndsWith("/")).ToArray();
                // Requires both the pack manifest and at least one .dds under precog-hd/.
                if (!entries.Any(e =>
                    e.FullName == Prefix + "precog-hd/manifest.json") ||
                    !entries.Any(e => e.FullName.StartsWith(
                        Prefix + "precog-hd/") &&
                        e.FullName.EndsWith(".dds"))) {
                    throw new InvalidDataException(
                        "This ZIP does not contain a Precog HD pack.");
                }
                long expanded = 0;
                foreach (var e in entries) {
                    // Called only for its exception, so a single bad name fails the archive before
                    // any disk space check or write.
                    Relative(e.FullName);
                    // Every entry must have a checksum and a declared size from 1 byte to 512 MiB.
                    if (!sums.ContainsKey(e.FullName) || e.Length <= 0 ||
                        e.Length > 512L * 1024 * 1024) {
                        throw new InvalidDataException(
                            "Missing checksum or invalid file size: " +
                            e.FullName);
                    }
                    // checked turns an overflow of the running total into an OverflowException
                    // instead of wrapping to a small number.
                    expanded = checked(expanded + e.Length);
                }
                if (expanded > Limit) {
                    throw new InvalidDataException(
                        "The expanded texture pack is too large.");
                }
                var drive = new DriveInfo(Path.GetPathRoot(
                    Path.GetFullPath(stage)));
                // Keeps a 512 MiB margin beyond the expanded size. For example, a 3 GiB pack needs
                // at least 3.5 GiB free on the stage's drive.
                if (drive.AvailableFreeSpace < expanded + 512L * 1024 * 1024) {
                    throw new IOException(
                        "Not enough free space to stage the texture pack " +
                        "safely.");
                }
                Directory.CreateDirectory(stage);
                int done = 0;
                var buffer = new byte[1024 * 1024];
                foreach (var e in entries) {
                    cancel.ThrowIfCancellationRequested();
                    string t = Path.Combine(stage,
                        Relative(e.FullName).Replace('/',
                            Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(t));
                    // CreateNew makes an already existing file an error rather than something to
                    // overwrite.
                    using (Stream input = e.Open())
                    using (FileStream output = new FileStream(t,
                        FileMode.CreateNew, FileAccess.Write,
                        FileShare.None))
                    using (SHA256 hasher = SHA256.Create()) {
                        long copied = 0;
                        int n;
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                            cancel.ThrowIfCancellationRequested();
                            copied += n;
                            // The declared length is the entry's own header. Stopping here keeps a
                            // larger stream from writing past it, and the check after the loop
                            // catches a shorter one.
                            if (copied > e.Length) {
                                throw new InvalidDataException(
                                    "Expanded ZIP entry exceeded its declared " +
                                    "length.");
                            }
                            output.Write(buffer, 0, n);
                            hasher.TransformBlock(buffer, 0, n, null, 0);
                        }
                        // Finishes the incremental hash with an empty final block; the digest
                        // covers exactly the bytes written.
                        hasher.TransformFinalBlock(buffer, 0, 0);
                        string got = BitConverter.ToString(hasher.Hash)
                            .Replace("-", "").ToLowerInvariant();
                        if (copied != e.Length || got != sums[e.FullName]) {
                            throw new InvalidDataException(
                                "Texture checksum failed: " + e.FullName);
                        }
                    }
                    // After the checksum passes, each .dds file is reopened and must be at least
                    // 128 bytes long, with its first two 32-bit fields matching the DDS signature
                    // and header size.
                    if (t.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)) {
                        using (BinaryReader headerReader =
                            new BinaryReader(File.OpenRead(t))) {
                            if (headerReader.BaseStream.Length < 128 ||
                                headerReader.ReadUInt32() != 0x20534444 ||
                                headerReader.ReadUInt32() != 124) {
                                throw new InvalidDataException(
                                    "Invalid DDS header: " + e.FullName);
                            }
                        }
                    }
                    done++;
                    // Reports after every tenth file and after the last one. For 25 entries that
                    // means at 10, 20 and 25.
                    if (done % 10 == 0 || done == entries.Length) {
                        progress("Checking HD textures: " + done + " / " +
                            entries.Length);
                    }
                }
                // The pack manifest must name this exact inventory hash. The match is a text
                // pattern, not a JSON parse.
                string manifest = File.ReadAllText(Path.Combine(stage,
                    "precog-hd", "manifest.json"));
                if (!Regex.IsMatch(manifest,
                    "\"inventory_sha256\"\\s*:\\s*\"" +
                    "70302b86a56d75d4f927fdc05fd3b26347d054b4f1ee5ab2285c810782f93345\"")) {
                    throw new InvalidDataException(
                        "This texture pack is not for the supported Minority " +
                        "Report revision.");
                }
            }
        }

        /// <summary>
        /// Undoes a folder swap that Commit left journaled, and does nothing when no journal
        /// exists.
        /// </summary>
        public static void Recover(string root)
        {
            string t = Path.Combine(root, "textures");
            string journal = Path.Combine(t, Journal);
            if (!File.Exists(journal)) {
                return;
            }
            NoLinks(t);
            string[] lines = File.ReadAllLines(journal);
            // Both names must have the exact forms Commit writes, so the journal cannot point at
            // other folders.
            if (lines.Length != 2 ||
                !Regex.IsMatch(lines[0], @"^\.precog-stage-[0-9a-f]{32}$") ||
                !Regex.IsMatch(lines[1],
                    @"^precog-backup-[0-9a-f]{32}$")) {
                throw new IOException(
                    "Invalid texture recovery journal; installation needs " +
                    "manual recovery.");
            }
            string replacement = Path.Combine(t, "replacement");
            string backup = Path.Combine(t, lines[1]);
            // With no backup, nothing was moved out: a first install had no previous pack.
            if (!Directory.Exists(replacement) && Directory.Exists(backup)) {
                // Only restores when the replacement folder is missing. If the new pack had
                // already been moved in, it stays.
                Directory.Move(backup, replacement);
            }
            // The journal goes only after any restore, so a crash before this line repeats the
            // recovery on the next run.
            File.Delete(journal);
        }

        /// <summary>
        /// Swaps the verified stage in as textures/replacement and returns the path of the old
        /// folder, or null when there was none. The stage must sit directly in the textures folder
        /// and carry the name Install gives it.
        /// </summary>
        public static string Commit(string root, string stage,
            Action guard)
        {
            string t = Path.Combine(root, "textures");
            string replacement = Path.Combine(t, "replacement");
            string backup = Path.Combine(t, "precog-backup-" +
                Guid.NewGuid().ToString("N"));
            string journal = Path.Combine(t, Journal);
            NoLinks(t);
            NoLinks(replacement);
            NoLinks(stage);
            if (Path.GetDirectoryName(Path.GetFullPath(stage)) !=
                Path.GetFullPath(t) ||
                !Regex.IsMatch(Path.GetFileName(stage),
                    @"^\.precog-stage-[0-9a-f]{32}$")) {
                throw new IOException("Invalid staging location.");
            }
            if (File.Exists(journal)) {
                throw new IOException(
                    "Recover the previous texture installation first.");
            }
            // guard can throw to abort. It runs here before the stage is altered, and again before
            // the journal is written, after which the swap is not interrupted by it.
            guard();
            CopyExtras(replacement, stage);
            string font = Path.Combine(replacement,
                Font.Replace('/', Path.DirectorySeparatorChar));
            // The file is copied only when the current pack has it; otherwise the new pack's own
            // copy stays.
            if (File.Exists(font)) {
                Directory.CreateDirectory(Path.Combine(stage, "menus"));
                File.Copy(font, Path.Combine(stage,
                    Font.Replace('/', Path.DirectorySeparatorChar)), true);
            }
            guard();
            bool movedOld = false;
            // CreateNew plus the existence check above means only one swap can be journaled at a
            // time.
            using (FileStream j = new FileStream(journal, FileMode.CreateNew,
                FileAccess.Write, FileShare.None)) {
                using (StreamWriter w = new StreamWriter(j,
                    new UTF8Encoding(false), 1024, true)) {
                    w.WriteLine(Path.GetFileName(stage));
                    w.WriteLine(Path.GetFileName(backup));
                    w.Flush();
                }
                // Flush(true) pushes the journal to disk before any folder moves, so Recover can
                // find it after a crash.
                j.Flush(true);
            }
            try {
                if (Directory.Exists(replacement)) {
                    Directory.Move(replacement, backup);
                    movedOld = true;
                }
                // If this move fails after the old folder was moved out, the catch below moves the
                // backup back.
                Directory.Move(stage, replacement);
            } catch {
                // Moves the backup back only if nothing took its place.
                if (movedOld && !Directory.Exists(replacement)) {
                    Directory.Move(backup, replacement);
                }
                // The journal stays when no replacement folder exists after the rollback, so
                // Recover retries on the next install.
                if (Directory.Exists(replacement)) {
                    File.Delete(journal);
                }
                throw;
            }
            File.Delete(journal);
            // The backup folder is left on disk; the caller gets its path.
            return movedOld ? backup : null;
        }

        /// <summary>
        /// Installs a texture ZIP under root/textures/replacement and returns Commit's result. Only
        /// one launch or installation runs at a time.
        /// </summary>
        public static string Install(string root, string archive,
            Action<string> progress, CancellationToken cancel,
            Action guard)
        {
            bool acquired;
            // A per-session named mutex shared with the launch code. WaitOne(0) does not wait: if
            // another process holds it, the install fails at once.
            using (Mutex launchGate = new Mutex(false,
                @"Local\MinorityReportPrecogLaunchGate")) {
                try {
                    acquired = launchGate.WaitOne(0);
                } catch (AbandonedMutexException) {
                    // An abandoned mutex is now owned by this thread, so the install goes ahead.
                    acquired = true;
                }
                if (!acquired) {
                    throw new IOException(
                        "Another launch or texture installation is in " +
                        "progress.");
                }
                try {
                    guard();
                    // An interrupted earlier swap is settled before a new stage is created.
                    Recover(root);
                    string t = Path.Combine(root, "textures");
                    NoLinks(t);
                    Directory.CreateDirectory(t);
                    // The GUID in N format is 32 lowercase hex digits, which matches the stage
                    // pattern that Recover and Commit expect.
                    string stage = Path.Combine(t,
                        ".precog-stage-" + Guid.NewGuid().ToString("N"));
                    try {
                        Extract(archive, stage, progress, cancel);
                        cancel.ThrowIfCancellationRequested();
                        progress("Installing verified textures…");
                        // The guard given to Commit also honours cancellation.
                        return Commit(root, stage,
                            () => { cancel.ThrowIfCancellationRequested();
                                    guard(); });
                    } finally {
                        // After a successful Commit the stage has become the replacement folder,
                        // so this only deletes a stage left by a failure.
                        if (Directory.Exists(stage)) {
                            Directory.Delete(stage, true);
                        }
                    }
                } finally {
                    launchGate.ReleaseMutex();
                }
            }
        }
    }

    public static class ReleaseUpdate
    {
        /// <summary>
        /// The installed manifest sits in the package root, and the staged one sits in
        /// .precog-update/release.
        /// </summary>
        private const string Manifest = "release-manifest.json";
        private const string Stage = ".precog-update";
        private const string Journal = "precog-update.pending";
        private const string Game = "GameData/MinorityReport";

        /// <summary>
        /// Quotes one argument for the Windows command line. Backslashes count only before a
        /// quote, so those are doubled, and an inner quote gets one more to escape it.
        /// </summary>
        public static string Quote(string value)
        {
            var quoted = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value) {
                if (c == '\\') {
                    slashes++;
                    continue;
                }
                // Only backslashes that come right before a quote are doubled. For example, a\"b
                // becomes "a\\\"b": the one backslash is doubled and one more is added to escape
                // the quote.
                quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                quoted.Append(c);
                slashes = 0;
            }
            // Trailing backslashes are doubled so they cannot escape the closing quote. For
            // example, C:\dir\ becomes "C:\dir\\".
            return quoted.Append('\\', slashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// Reads a whole JSON file. JavaScriptSerializer maps keys to public fields by name.
        /// </summary>
        private static T Read<T>(string path)
        {
            return new JavaScriptSerializer().Deserialize<T>(
                File.ReadAllText(path));
        }

        /// <summary>
        /// Produces lowercase hex without separators, the form every published hash is compared
        /// against.
        /// </summary>
        private static string Hex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", "")
                .ToLowerInvariant();
        }

        /// <summary>
        /// Returns null for a missing file, so an absent file matches no hash.
        /// </summary>
        private static string Hash(string path)
        {
            if (!File.Exists(path)) {
                return null;
            }
            using (SHA256 hasher = SHA256.Create())
            using (FileStream s = File.OpenRead(path)) {
                return Hex(hasher.ComputeHash(s));
            }
        }

        /// <summary>
        /// Turns a manifest path with forward slashes into a file path under the given folder.
        /// </summary>
        private static string Local(string package, string path)
        {
            return Path.Combine(package,
                path.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Only http, https and file addresses are fetched; the feed and the archive both come
        /// through here.
        /// </summary>
        private static WebResponse Fetch(string address)
        {
            var uri = new Uri(address);
            if (uri.Scheme != Uri.UriSchemeHttp &&
                uri.Scheme != Uri.UriSchemeHttps &&
                uri.Scheme != Uri.UriSchemeFile) {
                throw new InvalidDataException(
                    "Unsupported update address: " + address);
            }
            // file: addresses go through WebRequest too, so a local folder can serve as a feed.
            return WebRequest.Create(uri).GetResponse();
        }

        /// <summary>
        /// Copies exactly bytes bytes into a new file and returns their SHA-256. A longer stream
        /// stops as soon as it runs past the limit, so disk use stays bounded.
        /// </summary>
        private static string Save(Stream input, string target, long bytes,
            Action<string> progress, CancellationToken cancel)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (FileStream output = new FileStream(target,
                FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (SHA256 hasher = SHA256.Create()) {
                var buffer = new byte[1024 * 1024];
                long copied = 0, last = -1;
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                    cancel.ThrowIfCancellationRequested();
                    copied += n;
                    if (copied > bytes) {
                        throw new InvalidDataException(
                            "Update file is larger than published: " +
                            Path.GetFileName(target));
                    }
                    output.Write(buffer, 0, n);
                    hasher.TransformBlock(buffer, 0, n, null, 0);
                    // Integer percent of the published size, reported only when it changes. For
                    // example, with bytes at 200 MiB the first 1 MiB chunk gives 0% and 2 MiB
                    // gives 1%.
                    long percent = copied * 100 / bytes;
                    if (progress != null && percent != last) {
                        progress("Downloading update: " + percent + "%");
                        last = percent;
                    }
                }
                hasher.TransformFinalBlock(buffer, 0, 0);
                // A stream that ends early fails here, after the hash but before the flush.
                if (copied != bytes) {
                    throw new InvalidDataException(
                        "Update file is shorter than published: " +
                        Path.GetFileName(target));
                }
                output.Flush(true);
                return Hex(hasher.Hash);
            }
        }

        /// <summary>
        /// Returns the published offer for the installed version, or null when the feed is not
        /// set or offers nothing for this version.
        /// </summary>
        public static UpdateOffer Check(string package)
        {
            // With no feed variable set, update checks are off and nothing is read or fetched.
            var feed = Environment.GetEnvironmentVariable("PRECOG_UPDATE_FEED");
            if (string.IsNullOrEmpty(feed)) {
                return null;
            }
            var installed = Read<ReleaseManifest>(
                Path.Combine(package, Manifest));
            List<UpdateOffer> offers;
            using (WebResponse response = Fetch(feed))
            using (StreamReader r = new StreamReader(
                response.GetResponseStream(), Encoding.UTF8)) {
                offers = new JavaScriptSerializer()
                    .Deserialize<List<UpdateOffer>>(r.ReadToEnd());
            }
            // Takes the first offer made for exactly the installed version and skips null entries.
            // Version strings are compared by ordinal equality, with no ordering.
            return offers == null ? null : offers.FirstOrDefault(
                o => o != null && o.from_version == installed.version);
        }

        /// <summary>
        /// The staged manifest must come from the offer, fit the installed release and carry
        /// a passed build whose game exe and dll are the verified ones.
        /// </summary>
        private static void Verify(ReleaseManifest staged,
            ReleaseManifest installed, UpdateOffer offer)
        {
            if (staged == null || staged.format != 1 || staged.files == null ||
                staged.files.Any(f => f == null || f.path == null) ||
                staged.product != installed.product ||
                staged.game_xbe_sha1 != installed.game_xbe_sha1 ||
                staged.version != offer.version) {
                throw new InvalidDataException(
                    "The update does not fit this installation.");
            }
            // A verified hash must appear in the manifest's own list next to the expected path; a
            // null hash never counts.
            Func<string, string, bool> verified = (path, hash) =>
                hash != null && staged.files.Any(
                    f => f.path == path && f.sha256 == hash);
            if (!staged.build_passed || !staged.windows_startup_passed ||
                !verified(Game + ".exe", staged.verified_exe_sha256) ||
                !verified(Game + ".dll", staged.verified_dll_sha256)) {
                throw new InvalidDataException(
                    "This release is not verified.");
            }
        }

        /// <summary>
        /// Downloads the offered archive into .precog-update and extracts it, then verifies the
        /// archive, its manifest and every file. Nothing in the installed package changes. On any
        /// failure the whole stage folder is deleted.
        /// </summary>
        public static void DownloadAndStage(string package, UpdateOffer offer,
            Action<string> progress, CancellationToken cancel)
        {
            var installed = Read<ReleaseManifest>(
                Path.Combine(package, Manifest));
            // A pending journal means Finish has not completed; staging over it would replace
            // files Finish still needs.
            if (File.Exists(Path.Combine(package, Journal))) {
                throw new IOException(
                    "Restart the launcher to finish the previous update first.");
            }
            if (offer.bytes <= 0) {
                throw new InvalidDataException("Invalid update size.");
            }
            string stage = Path.Combine(package, Stage);
            string release = Path.Combine(stage, "release");
            string archive = Path.Combine(stage, "update.zip");
            // An earlier stage is replaced, never merged.
            if (Directory.Exists(stage)) {
                Directory.Delete(stage, true);
            }
            try {
                using (WebResponse response = Fetch(offer.url))
                using (Stream input = response.GetResponseStream()) {
                    // The archive's hash must match the offer before it is opened as a ZIP.
                    if (Save(input, archive, offer.bytes, progress, cancel) !=
                        offer.sha256) {
                        throw new InvalidDataException(
                            "The update archive failed verification.");
                    }
                }
                progress("Checking update files…");
                using (ZipArchive zip = ZipFile.OpenRead(archive)) {
                    // Same entry rules as texture packs, enforced before anything is extracted.
                    HdPack.CheckEntries(zip);
                    var entry = zip.GetEntry(Manifest);
                    if (entry == null || entry.Length > 8L * 1024 * 1024) {
                        throw new InvalidDataException(
                            "The update archive holds no release manifest.");
                    }
                    // The manifest is extracted and hashed against the offer before it is parsed,
                    // so only the manifest the offer names is trusted.
                    using (Stream input = entry.Open()) {
                        if (Save(input, Path.Combine(release, Manifest),
                            entry.Length, null, cancel) != offer.manifest_sha256) {
                            throw new InvalidDataException(
                                "The release manifest failed verification.");
                        }
                    }
                    var staged = Read<ReleaseManifest>(
                        Path.Combine(release, Manifest));
                    Verify(staged, installed, offer);
                    // ToDictionary throws if two listed paths differ only in case, which would
                    // also fail the update.
                    var listed = staged.files.ToDictionary(f => f.path,
                        StringComparer.OrdinalIgnoreCase);
                    var archived = new HashSet<string>(
                        StringComparer.OrdinalIgnoreCase);
                    foreach (var e in zip.Entries) {
                        // The manifest was already saved, and folder entries carry no data.
                        if (e.FullName == Manifest || e.FullName.EndsWith("/")) {
                            continue;
                        }
                        ReleaseFile f;
                        if (!listed.TryGetValue(e.FullName, out f)) {
                            throw new InvalidDataException(
                                "The update archive holds an unlisted file: " +
                                e.FullName);
                        }
                        using (Stream input = e.Open()) {
                            // Each file is written to the stage with the listed size and hash as
                            // limits, not the ZIP's own header.
                            if (Save(input, Local(release, f.path), f.bytes, null,
                                cancel) != f.sha256) {
                                throw new InvalidDataException(
                                    "Update checksum failed: " + e.FullName);
                            }
                        }
                        archived.Add(f.path);
                    }
                    // What the archive leaves out must already be installed as listed.
                    foreach (var f in staged.files) {
                        // A missing file hashes to null, so an unshipped file that is absent from
                        // the package also fails here.
                        if (!archived.Contains(f.path) &&
                            Hash(Local(package, f.path)) != f.sha256) {
                            throw new InvalidDataException(
                                "The update archive is missing " + f.path + ".");
                        }
                    }
                }
            } catch {
                // Cancellation and network errors also end here, and the partial download and
                // extracted files are removed with the stage.
                if (Directory.Exists(stage)) {
                    Directory.Delete(stage, true);
                }
                throw;
            }
        }

        /// <summary>
        /// Records every file that changes, then writes the journal to disk before anything is
        /// replaced, so Finish can complete an interrupted update at the next start.
        /// </summary>
        public static void Apply(string package, Action guard)
        {
            // Expects DownloadAndStage to have finished; only the staged manifest and files are
            // read here.
            string release = Path.Combine(package, Stage, "release");
            var staged = Read<ReleaseManifest>(Path.Combine(release, Manifest));
            var journal = new UpdateJournal {
                files = new List<UpdateRecord>()
            };
            foreach (var f in staged.files) {
                string old = Hash(Local(package, f.path));
                // Files already at the new hash get no record, so Finish leaves them alone.
                if (old == f.sha256) {
                    continue;
                }
                // The staged copy is hashed again so a file changed after staging stops the update
                // before the journal exists.
                if (Hash(Local(release, f.path)) != f.sha256) {
                    throw new InvalidDataException(
                        "The staged update is incomplete: " + f.path);
                }
                journal.files.Add(new UpdateRecord {
                    path = f.path, existed = old != null, old_hash = old,
                    new_hash = f.sha256
                });
            }
            // guard can still abort here; after the journal is written, Finish takes over.
            guard();
            // CreateNew fails if a journal already exists. Flush(true) puts it on disk before any
            // file is replaced.
            using (FileStream j = new FileStream(Path.Combine(package, Journal),
                FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                var bytes = new UTF8Encoding(false).GetBytes(
                    new JavaScriptSerializer().Serialize(journal));
                j.Write(bytes, 0, bytes.Length);
                j.Flush(true);
            }
            // Finish runs at once in this call and again at startup if this process stops partway.
            Finish(package);
        }

        /// <summary>
        /// Rolls a journaled update forward. Each file is moved in from the stage only from the
        /// state the journal recorded, so running this again after an interruption finishes the
        /// same update.
        /// </summary>
        public static void Finish(string package)
        {
            // With no journal there is nothing to finish; a leftover stage without a journal
            // stays.
            string journal = Path.Combine(package, Journal);
            if (!File.Exists(journal)) {
                return;
            }
            string stage = Path.Combine(package, Stage);
            string release = Path.Combine(stage, "release");
            // Records run in journal order. A file already at its new hash is skipped, which makes
            // a rerun continue where it stopped.
            foreach (var r in Read<UpdateJournal>(journal).files) {
                string target = Local(package, r.path);
                string now = Hash(target);
                if (now == r.new_hash) {
                    continue;
                }
                // A missing file that existed before, or a present file whose hash is neither old
                // nor new, was changed outside the update, so this stops instead of overwriting
                // it.
                if (now == null ? r.existed : now != r.old_hash) {
                    throw new IOException(
                        "An update was interrupted and " + r.path +
                        " has changed since; the installation needs repair.");
                }
                if (now != null) {
                    // File.Replace moves the staged file over the target without keeping a backup,
                    // so the staged copy is gone afterwards.
                    File.Replace(Local(release, r.path), target, null);
                } else {
                    // A file new to the release may need its folder created before the move.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Move(Local(release, r.path), target);
                }
            }
            // A rerun after the manifest moved in finds it gone from the stage.
            if (File.Exists(Path.Combine(release, Manifest))) {
                // File.Replace needs the installed manifest to exist, which it does because the
                // update began by reading it.
                File.Replace(Path.Combine(release, Manifest),
                    Path.Combine(package, Manifest), null);
            }
            // The stage is deleted before the journal, so a crash in between reruns Finish, which
            // finds every file already at its new hash.
            if (Directory.Exists(stage)) {
                Directory.Delete(stage, true);
            }
            File.Delete(journal);
        }
    }
}
