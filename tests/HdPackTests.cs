/*
 * Installs HD texture packs from ZIPs built here and checks the result under textures. The checks
 * cover replacing a previous pack while keeping a backup, rejecting a checksum mismatch without
 * touching the installed pack, and recovering from a pending marker left behind by an interrupted
 * install. All installs run through one helper with no-op progress and gate callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace PrecogEdition.Tests
{
    // One class, so the installs never contend for the launch gate.
    public class HdPackTests
    {
        /// <summary>
        /// Every pack entry sits under this prefix, which maps to textures/replacement/precog-hd on
        /// disk.
        /// </summary>
        const string Pack = "textures/replacement/precog-hd/";

        /// <summary>
        /// The fill byte makes the 128-byte texture distinct per pack, so a test can tell which
        /// pack's file is installed. Only the first eight bytes get fixed header values.
        /// </summary>
        static byte[] Dds(byte fill)
        {
            var dds = Enumerable.Repeat(fill, 128).ToArray();
            BitConverter.GetBytes(0x20534444u).CopyTo(dds, 0);
            BitConverter.GetBytes(124u).CopyTo(dds, 4);
            return dds;
        }

        // A pack ZIP with its manifest and two textures; wrong lists a wrong checksum for one.
        static string Zip(byte fill, bool wrong = false)
        {
            var entries = new Dictionary<string, byte[]>
            {
                [Pack + "manifest.json"] = Encoding.UTF8.GetBytes(
                    "{\"inventory_sha256\": \"70302b86a56d75d4f927fdc05fd3b26347d054b4f1ee5ab2285c810782f93345\"}"),
                [Pack + "1024x1024_0123456789abcdef_0.dds"] = Dds(fill),
                [Pack + "512x512_fedcba9876543210_1.dds"] = Dds((byte)(fill + 1)),
            };
            // Each line is the hash, two spaces, then the entry path. With wrong set, the hash of
            // the _1 texture becomes 64 zeros while its data stays intact.
            var sums = entries.Select(e => (wrong && e.Key.EndsWith("_1.dds") ? new string('0', 64)
                : Scratch.Sha256(e.Value)) + "  " + e.Key);
            // Added after the sums are computed, so the checksum file does not list itself.
            entries["SHA256SUMS.txt"] = Encoding.UTF8.GetBytes(string.Join("\n", sums) + "\n");
            return Scratch.Zip(Path.Combine(Scratch.Folder(), "pack.zip"), entries);
        }

        static string Install(string root, string zip)
        {
            // Returns the backup folder of the previous pack, or null when nothing was replaced.
            return HdPack.Install(root, zip, m => { }, CancellationToken.None, () => { });
        }

        static byte[] Texture(string root)
        {
            return File.ReadAllBytes(Path.Combine(root, "textures", "replacement", "precog-hd",
                "1024x1024_0123456789abcdef_0.dds"));
        }

        [Fact]
        public void InstallFillsReplacementAndKeepsThePreviousPack()
        {
            var root = Scratch.Folder();
            // First install: there is no previous pack, so no backup path comes back.
            Assert.Null(Install(root, Zip(1)));
            Assert.Equal(Dds(1), Texture(root));

            var backup = Install(root, Zip(7));
            Assert.Equal(Dds(7), Texture(root));
            // The backup keeps the old pack under its own precog-hd folder.
            Assert.True(File.Exists(Path.Combine(backup, "precog-hd", "1024x1024_0123456789abcdef_0.dds")));
            // The pending marker is removed once the install completes.
            Assert.False(File.Exists(Path.Combine(root, "textures", "precog-install.pending")));
        }

        [Fact]
        public void ChecksumMismatchLeavesTheInstalledPack()
        {
            var root = Scratch.Folder();
            Install(root, Zip(1));
            // Only the second texture's hash is wrong, so verification must check every listed
            // file, not just the first.
            var refused = Assert.Throws<InvalidDataException>(() => Install(root, Zip(7, wrong: true)));
            Assert.StartsWith("Texture checksum failed", refused.Message);
            Assert.Equal(Dds(1), Texture(root));
            // Exactly one folder is left under textures, meaning no stage or backup folder remains
            // after the refusal.
            Assert.Single(Directory.GetDirectories(Path.Combine(root, "textures")));
        }

        [Fact]
        public void RecoverPutsTheBackupBackOrClearsAnInterruptedFirstInstall()
        {
            var root = Scratch.Folder();
            var textures = Directory.CreateDirectory(Path.Combine(root, "textures")).FullName;
            var backup = "precog-backup-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(textures, backup));
            File.WriteAllText(Path.Combine(textures, backup, "old.txt"), "old");
            // Marker line one names a stage folder that does not exist, and line two names the
            // backup that does.
            File.WriteAllLines(Path.Combine(textures, "precog-install.pending"),
                new[] { ".precog-stage-" + Guid.NewGuid().ToString("N"), backup });

            // Recovery moves the backup's contents back into replacement and deletes the marker.
            HdPack.Recover(root);
            Assert.Equal("old", File.ReadAllText(Path.Combine(textures, "replacement", "old.txt")));
            Assert.False(File.Exists(Path.Combine(textures, "precog-install.pending")));

            // A first install stopped before its pack moved in leaves neither pack nor backup.
            root = Scratch.Folder();
            textures = Directory.CreateDirectory(Path.Combine(root, "textures")).FullName;
            // Neither folder named in the marker exists, yet the next install still succeeds as a
            // first install.
            File.WriteAllLines(Path.Combine(textures, "precog-install.pending"), new[] {
                ".precog-stage-" + Guid.NewGuid().ToString("N"), "precog-backup-" + Guid.NewGuid().ToString("N") });
            Assert.Null(Install(root, Zip(1)));
            Assert.Equal(Dds(1), Texture(root));
        }
    }
}
