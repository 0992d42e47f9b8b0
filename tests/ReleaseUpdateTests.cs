/*
 * Exercises the release updater against a local package at release 1 and a file-URI feed offering
 * release 2, which changes only the exe. The tests cover the full check, download, stage and apply
 * path, refusals during staging, resuming an interrupted apply from a hand-written journal, and
 * command-line quoting. Package sets a process-wide environment variable that the updater reads to
 * find the feed. Installed checks that the files match, the manifest version is right and no extra
 * entries remain in the package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace PrecogEdition.Tests
{
    // One class, so no other test sees PRECOG_UPDATE_FEED change.
    public class ReleaseUpdateTests
    {
        /// <summary>
        /// The exe differs between releases, while the dll is identical in both, so an update must
        /// leave it untouched.
        /// </summary>
        static readonly byte[] OldExe = Encoding.ASCII.GetBytes("exe 1"), NewExe = Encoding.ASCII.GetBytes("exe 2"),
            Dll = Encoding.ASCII.GetBytes("dll 1");

        static ReleaseFile Listed(string path, byte[] data)
        {
            // Lists a file with its lowercase hex SHA-256 and byte length.
            return new ReleaseFile { path = path, sha256 = Scratch.Sha256(data), bytes = data.Length };
        }

        /// <summary>
        /// When verified is false, windows_startup_passed is cleared, which staging must refuse.
        /// The verified hashes cover the given exe and the shared dll.
        /// </summary>
        static string Manifest(string version, byte[] exe, bool verified = true)
        {
            return new JavaScriptSerializer().Serialize(new ReleaseManifest
            {
                format = 1, product = "precog-edition", version = version, game_xbe_sha1 = "xbe",
                build_passed = true, windows_startup_passed = verified,
                verified_exe_sha256 = Scratch.Sha256(exe), verified_dll_sha256 = Scratch.Sha256(Dll),
                files = new List<ReleaseFile> { Listed("GameData/MinorityReport.exe", exe), Listed("GameData/MinorityReport.dll", Dll) }
            });
        }

        // An installed release 1 package, and a feed offering release 2, which changes the exe.
        static string Package(out UpdateOffer offer, bool verified = true)
        {
            var package = Scratch.Folder();
            Directory.CreateDirectory(Path.Combine(package, "GameData"));
            File.WriteAllBytes(Path.Combine(package, "GameData", "MinorityReport.exe"), OldExe);
            File.WriteAllBytes(Path.Combine(package, "GameData", "MinorityReport.dll"), Dll);
            File.WriteAllText(Path.Combine(package, "release-manifest.json"), Manifest("1", OldExe));
            // These exact bytes are both zipped and hashed into manifest_sha256, so the two must
            // never diverge.
            var manifest = Encoding.UTF8.GetBytes(Manifest("2", NewExe, verified));
            // The archive carries only the new manifest and the changed exe. The dll must come
            // from the installed package.
            var zip = Scratch.Zip(Path.Combine(Scratch.Folder(), "update.zip"), new Dictionary<string, byte[]>
            {
                ["release-manifest.json"] = manifest, ["GameData/MinorityReport.exe"] = NewExe
            });
            var archive = File.ReadAllBytes(zip);
            // The offer hashes the finished archive file, so it is built only after the ZIP is
            // closed.
            offer = new UpdateOffer
            {
                from_version = "1", version = "2", sha256 = Scratch.Sha256(archive), bytes = archive.Length,
                manifest_sha256 = Scratch.Sha256(manifest), url = new Uri(zip).AbsoluteUri
            };
            var feed = Path.Combine(Scratch.Folder(), "feed.json");
            File.WriteAllText(feed, new JavaScriptSerializer().Serialize(new[] { offer }));
            // Setting this variable affects the whole process, which is why these tests share one
            // class.
            Environment.SetEnvironmentVariable("PRECOG_UPDATE_FEED", new Uri(feed).AbsoluteUri);
            return package;
        }

        static void Installed(string package, byte[] exe, string version)
        {
            Assert.Equal(exe, File.ReadAllBytes(Path.Combine(package, "GameData", "MinorityReport.exe")));
            Assert.Equal(Dll, File.ReadAllBytes(Path.Combine(package, "GameData", "MinorityReport.dll")));
            Assert.Contains("\"version\":\"" + version + "\"",
                File.ReadAllText(Path.Combine(package, "release-manifest.json")));
            // Only these two entries may remain, so any stage, journal or backup left at the top
            // level fails the check. Ordinal sorting keeps the comparison stable.
            Assert.Equal(new[] { "GameData", "release-manifest.json" },
                Directory.GetFileSystemEntries(package).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void CheckStageAndApplyInstallTheOfferedRelease()
        {
            UpdateOffer published;
            var package = Package(out published);
            // Finds the offer whose from_version matches the installed release 1.
            var offer = ReleaseUpdate.Check(package);
            Assert.Equal("2", offer.version);
            var progress = new List<string>();
            ReleaseUpdate.DownloadAndStage(package, offer, progress.Add, CancellationToken.None);
            Assert.Contains("Downloading update: 100%", progress);
            var guarded = false;
            // Apply must invoke the guard callback it is given.
            ReleaseUpdate.Apply(package, () => guarded = true);
            Assert.True(guarded);
            Installed(package, NewExe, "2");
            // With release 2 installed, the feed's only offer (from 1) no longer applies.
            Assert.Null(ReleaseUpdate.Check(package));
        }

        [Fact]
        public void DownloadAndStageRefusesAWrongArchiveOrAnUnverifiedRelease()
        {
            UpdateOffer offer;
            var package = Package(out offer);
            // A wrong archive hash must stop staging before any package file changes.
            offer.sha256 = new string('0', 64);
            Assert.Throws<InvalidDataException>(() =>
                ReleaseUpdate.DownloadAndStage(package, offer, m => { }, CancellationToken.None));
            Installed(package, OldExe, "1");

            package = Package(out offer, verified: false);
            // This archive's hash is correct, so the refusal comes only from the manifest's
            // missing startup verification.
            Assert.Equal("This release is not verified.", Assert.Throws<InvalidDataException>(() =>
                ReleaseUpdate.DownloadAndStage(package, offer, m => { }, CancellationToken.None)).Message);
            Installed(package, OldExe, "1");
        }

        [Fact]
        public void FinishCompletesAnInterruptedUpdateOnlyFromTheJournaledState()
        {
            UpdateOffer offer;
            var package = Package(out offer);
            ReleaseUpdate.DownloadAndStage(package, offer, m => { }, CancellationToken.None);
            var exe = Path.Combine(package, "GameData", "MinorityReport.exe");
            // Simulates an apply that stopped after journaling: the exe was recorded as moving
            // from the old hash to the new.
            File.WriteAllText(Path.Combine(package, "precog-update.pending"),
                new JavaScriptSerializer().Serialize(new UpdateJournal { files = new List<UpdateRecord> {
                    new UpdateRecord { path = "GameData/MinorityReport.exe", existed = true,
                        old_hash = Scratch.Sha256(OldExe), new_hash = Scratch.Sha256(NewExe) } } }));

            File.WriteAllText(exe, "changed by hand");
            // An exe that matches neither journaled hash makes Finish refuse with an IOException.
            Assert.Contains("needs repair", Assert.Throws<IOException>(() => ReleaseUpdate.Finish(package)).Message);

            File.WriteAllBytes(exe, OldExe);
            // With the exe back at its old hash, Finish completes the update from the staged
            // files.
            ReleaseUpdate.Finish(package);
            Installed(package, NewExe, "2");
        }

        [Fact]
        public void QuoteKeepsSpacesQuotesAndATrailingBackslash()
        {
            // The trailing backslash is doubled, so it cannot escape the closing quote the space
            // forced.
            Assert.Equal("\"C:\\Games\\Precog Edition\\\\\"", ReleaseUpdate.Quote("C:\\Games\\Precog Edition\\"));
            // The quote becomes \", a backslash run before a quote is doubled (\" becomes \\\"),
            // and the backslash before b stays single.
            Assert.Equal("\"say \\\"hi\\\\\\\" a\\b\"", ReleaseUpdate.Quote("say \"hi\\\" a\\b"));
        }
    }
}
