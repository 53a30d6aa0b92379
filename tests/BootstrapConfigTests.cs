/*
 * Checks that the bootstrap step creates locale.cfg, metin2.cfg and user.cfg with fixed defaults,
 * keeps existing locale and display files, and merges defaults into an existing user.cfg. xunit
 * builds a new instance per test, so each test gets its own temp folder, which Dispose deletes.
 * The first test runs Program.Main from inside that folder. The other tests call
 * BootstrapConfig.Ensure(root) directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Patcher {

    // One class, so xunit runs these one at a time: the first test moves the working directory.
    public class BootstrapConfigTests : IDisposable {
        readonly string root = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            // The delete is recursive so backups and generated configs go with the folder.
            Directory.Delete(root, true);
        }

        string Read(string name)
        {
            return File.ReadAllText(Path.Combine(root, name));
        }

        [Fact]
        public void StartedInAnEmptyFolderWritesTheThreeFilesAndASecondRunChangesNothing()
        {
            string before = Directory.GetCurrentDirectory();
            // Program.Main takes no folder, so it writes to the working directory. The finally
            // block restores the old directory even when an assert fails.
            Directory.SetCurrentDirectory(root);
            try
            {
                // A second run writes nothing: a rewrite of user.cfg would leave a backup beside it.
                for (int run = 0; run < 2; run++)
                {
                    Program.Main();
                    // A backup of user.cfg on the second run would make this four.
                    Assert.Equal(3, Directory.GetFiles(root).Length);
                    Assert.Equal("10022 1250 ro\n", Read("locale.cfg"));
                    Assert.Equal("WIDTH\t1024\nHEIGHT\t768\nBPP\t32\nFREQUENCY\t0\nWINDOWED\t1\n", Read("metin2.cfg"));
                    // user.cfg is expected with no trailing newline, unlike the other two files.
                    Assert.Equal("[GENERAL]\nMOUSE_RIGHT=3\nMOUSE_LEFT=5\nCHANNEL_ID=1\nSERVER_ID=1\nLANGUAGE=ro\nNO_CYTHON=1", Read("user.cfg"));
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
            }
        }

        [Fact]
        public void EnglishAsASeparateTokenGivesEnAndExistingLocaleAndDisplayFilesStay()
        {
            File.WriteAllText(Path.Combine(root, "locale.cfg"), "10022 1252 en");
            File.WriteAllText(Path.Combine(root, "metin2.cfg"), "WIDTH\t800\n");
            BootstrapConfig.Ensure(root);
            Assert.Equal("10022 1252 en", Read("locale.cfg"));
            Assert.Equal("WIDTH\t800\n", Read("metin2.cfg"));
            // The surrounding newlines show LANGUAGE=en is a whole line that is not last.
            Assert.Contains("\nLANGUAGE=en\n", Read("user.cfg"));
        }

        [Fact]
        public void AnExistingUserCfgIsMergedInsideGeneralKeepingBomAndCrlfWithABackup()
        {
            byte[] bom = { 0xEF, 0xBB, 0xBF };
            byte[] old = bom.Concat(Encoding.ASCII.GetBytes("[GENERAL]\r\nLANGUAGE=de\r\nSERVER_ID=7\r\n[OTHER]\r\nMOUSE_LEFT=9\r\n")).ToArray();
            string userPath = Path.Combine(root, "user.cfg");
            File.WriteAllBytes(userPath, old);
            BootstrapConfig.Ensure(root);
            // [GENERAL] lacked four defaults, which go right after its header. With no locale.cfg
            // present, de becomes ro, and SERVER_ID=7 stays. MOUSE_LEFT=9 under [OTHER] stays
            // because merging is confined to [GENERAL].
            string expected = "[GENERAL]\r\nMOUSE_RIGHT=3\r\nMOUSE_LEFT=5\r\nCHANNEL_ID=1\r\nNO_CYTHON=1\r\nLANGUAGE=ro\r\nSERVER_ID=7\r\n[OTHER]\r\nMOUSE_LEFT=9\r\n";
            Assert.Equal(bom.Concat(Encoding.ASCII.GetBytes(expected)).ToArray(), File.ReadAllBytes(userPath));
            // The backup holds the original bytes, BOM included.
            string backup = Assert.Single(Directory.GetFiles(root, "user.cfg.before-bootstrap-*"));
            Assert.Equal(old, File.ReadAllBytes(backup));
        }
    }
}
