/*
 * Tests disc image import by building a small synthetic image whose volume descriptor, root table
 * entry and default.xbe sit at fixed sectors, then corrupting chosen bytes. Each test writes into
 * its own scratch folder, so the tests share no files.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace PrecogEdition.Tests
{
    public class GameInstallationTests
    {
        // A disc image made here: the volume descriptor at sector 32, the root table at sector 33
        // and default.xbe at sector 34. Its xbe is not the supported revision.
        static string Disc(byte[] xbe, Action<byte[]> change = null)
        {
            // Sector size is 2048, so default.xbe starts at byte 34 × 2048 = 69632, and the buffer
            // runs one whole sector past its end.
            var image = new byte[35 * 2048 + xbe.Length];
            var signature = Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA");
            signature.CopyTo(image, 32 * 2048);
            // The second copy starts at byte 2028 and its 20 ASCII bytes end exactly at the sector
            // boundary.
            signature.CopyTo(image, 32 * 2048 + 2028);
            // The descriptor points at the root table: sector 33, 2048 bytes long.
            BitConverter.GetBytes(33u).CopyTo(image, 32 * 2048 + 20);
            BitConverter.GetBytes(2048u).CopyTo(image, 32 * 2048 + 24);
            // Root entry fields: start sector at offset 4, length at offset 8, name length at
            // offset 13 and the name from offset 14. The link bytes at 0 and 2 stay zero.
            BitConverter.GetBytes(34u).CopyTo(image, 33 * 2048 + 4);
            BitConverter.GetBytes((uint)xbe.Length).CopyTo(image, 33 * 2048 + 8);
            image[33 * 2048 + 13] = 11;
            Encoding.ASCII.GetBytes("default.xbe").CopyTo(image, 33 * 2048 + 14);
            xbe.CopyTo(image, 34 * 2048);
            // Runs after the valid image is complete, so each caller corrupts only the fields it
            // names.
            if (change != null) change(image);
            var path = Path.Combine(Scratch.Folder(), "disc.iso");
            File.WriteAllBytes(path, image);
            return path;
        }

        [Fact]
        public void ImportIsoRefusesAnotherRevisionAndLeavesAssetsEmpty()
        {
            var package = Scratch.Folder();
            var root = Directory.CreateDirectory(Path.Combine(package, "GameData")).FullName;
            var xbe = Encoding.ASCII.GetBytes("XBEH another revision");
            var iso = Disc(xbe);
            // Extraction succeeds here, so the refusal below comes from the revision check and not
            // from reading the disc.
            Assert.Equal(xbe, GameInstallation.ReadDiscXbe(iso));

            var refused = Assert.Throws<InvalidDataException>(() =>
                GameInstallation.ImportIso(root, iso, m => { }, CancellationToken.None));
            Assert.Contains("not the supported Minority Report revision", refused.Message);
            var assets = Path.Combine(package, "assets");
            // A refused import may leave the assets folder absent or present, but never with files
            // in it.
            Assert.True(!Directory.Exists(assets) || Directory.GetFiles(assets).Length == 0);
            Assert.True(GameInstallation.NeedsSource(root));

            // The same bytes under a .bin name must be refused too, so the check does not depend
            // on the file extension.
            var other = Path.ChangeExtension(iso, ".bin");
            File.Copy(iso, other);
            Assert.Throws<InvalidDataException>(() =>
                GameInstallation.ImportIso(root, other, m => { }, CancellationToken.None));
        }

        [Fact]
        public void ReadDiscXbeRefusesBrokenImages()
        {
            var xbe = new byte[16];
            // Breaking only the trailing signature copy is enough for the reader to find no
            // default.xbe.
            var unsigned = Disc(xbe, image => image[32 * 2048 + 2028] = (byte)'X');
            Assert.Contains("No default.xbe",
                Assert.Throws<InvalidDataException>(() => GameInstallation.ReadDiscXbe(unsigned)).Message);
            // default.xbe marked as a folder links to an entry whose right link is itself.
            var cyclic = Disc(xbe, image =>
            {
                // The first entry's right link is set to 7, and attribute 0x10 turns it into a
                // folder.
                image[33 * 2048 + 2] = 7;
                image[33 * 2048 + 12] = 0x10;
                // The entry at byte 28 gets the same right link 7, so it points back at itself. A
                // name length of 1 keeps it parseable.
                image[33 * 2048 + 28 + 2] = 7;
                image[33 * 2048 + 28 + 13] = 1;
            });
            Assert.Contains("Cyclic",
                Assert.Throws<InvalidDataException>(() => GameInstallation.ReadDiscXbe(cyclic)).Message);
        }
    }
}
