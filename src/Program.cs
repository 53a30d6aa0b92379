/*
 * Creates default locale.cfg and metin2.cfg in a directory when they are absent, then edits
 * user.cfg so its [GENERAL] section holds a fixed set of keys. The LANGUAGE value depends on
 * whether locale.cfg names English. user.cfg is read as Latin-1 with any UTF-8 BOM set aside,
 * edited line by line using the file's own line break, and written back only when the bytes would
 * differ, through a temporary file and a timestamped backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Patcher {

    internal static class BootstrapConfig {
        internal static void Ensure(string root)
        {
            string localePath = Path.Combine(root, "locale.cfg");
            if (!File.Exists(localePath))
                File.WriteAllText(localePath, "10022 1250 ro\n");
            string metinPath = Path.Combine(root, "metin2.cfg");
            if (!File.Exists(metinPath))
                File.WriteAllText(metinPath, "WIDTH\t1024\nHEIGHT\t768\nBPP\t32\nFREQUENCY\t0\nWINDOWED\t1\n");
            // The token must follow the start, whitespace or a slash, and be followed by the end
            // or whitespace, so "10022 1250 en" matches but "engl" does not.
            bool english = Regex.IsMatch(File.ReadAllText(localePath), @"(?:^|[\s/\\])(?:en|english)(?:$|\s)", RegexOptions.IgnoreCase);
            string userPath = Path.Combine(root, "user.cfg");
            byte[] oldBytes = File.Exists(userPath) ? File.ReadAllBytes(userPath) : new byte[0];
            int bomLength = oldBytes.Length >= 3 && oldBytes[0] == 0xEF && oldBytes[1] == 0xBB && oldBytes[2] == 0xBF ? 3 : 0;
            // Latin-1 maps each byte to exactly one char and back, so bytes outside the edited
            // lines round-trip unchanged whatever the file's real encoding.
            string oldText = Encoding.Latin1.GetString(oldBytes, bomLength, oldBytes.Length - bomLength);
            // CRLF is used if it appears anywhere in the file; otherwise LF.
            string lineBreak = oldText.Contains("\r\n") ? "\r\n" : "\n";
            List<string> lines = new List<string>(oldText.Split(new[] { lineBreak }, StringSplitOptions.None));
            int generalHeader = -1; int insertAt = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                if (Regex.IsMatch(lines[i], @"^\s*\[GENERAL\]\s*(?:[;#].*)?$", RegexOptions.IgnoreCase))
                { generalHeader = i; break; }
            }
            if (generalHeader < 0)
            {
                // A missing or empty file splits into one empty line, which is cleared so the
                // header becomes the first line.
                if (lines.Count == 1 && lines[0] == "") lines.Clear();
                lines.Add("[GENERAL]");
                generalHeader = lines.Count - 1;
                insertAt = lines.Count;
            }
            else
            {
                // The section ends at the next line starting with "[", or at the end of the file.
                for (int i = generalHeader + 1; i < lines.Count; i++)
                    if (Regex.IsMatch(lines[i], @"^\s*\[")) { insertAt = i; break; }
            }
            foreach (string[] row in new[] {
                new[] { "NO_CYTHON", "1" },
                new[] { "LANGUAGE", english ? "en" : "ro" },
                new[] { "SERVER_ID", "1" },
                new[] { "CHANNEL_ID", "1" },
                new[] { "MOUSE_LEFT", "5" },
                new[] { "MOUSE_RIGHT", "3" }
            })
            {
                bool found = false;
                // Only lines inside the section are searched, and every matching line counts,
                // including duplicates.
                for (int i = generalHeader + 1; i < insertAt; i++)
                {
                    if (Regex.IsMatch(lines[i], @"^\s*" + Regex.Escape(row[0]) + @"\s*=", RegexOptions.IgnoreCase))
                    {
                        found = true;
                        // Existing entries are overwritten only for the service fields and the language.
                        if (row[0] == "NO_CYTHON" || row[0] == "LANGUAGE") lines[i] = row[0] + "=" + row[1];
                    }
                }
                if (!found)
                {
                    // New keys go right after the header, so each later insert lands above the
                    // earlier ones. The section end moves down by one: with the header at 0 and
                    // the end at 3, it becomes 4.
                    lines.Insert(generalHeader + 1, row[0] + "=" + row[1]);
                    insertAt++;
                }
            }
            byte[] textBytes = Encoding.Latin1.GetBytes(string.Join(lineBreak, lines));
            byte[] newBytes = new byte[bomLength + textBytes.Length];
            if (bomLength > 0) Array.Copy(oldBytes, newBytes, bomLength);
            Array.Copy(textBytes, 0, newBytes, bomLength, textBytes.Length);
            // Compare full bytes, including the UTF-8 BOM. Skip only when nothing would change.
            bool unchanged = oldBytes.Length == newBytes.Length;
            if (unchanged) for (int i = 0; i < oldBytes.Length; i++) if (oldBytes[i] != newBytes[i]) { unchanged = false; break; }
            if (unchanged) return;
            string temp = userPath + ".bootstrap-new";
            File.WriteAllBytes(temp, newBytes);
            // File.Replace swaps in the new file and keeps the old one under a timestamped backup
            // name.
            if (File.Exists(userPath)) File.Replace(temp, userPath, userPath + ".before-bootstrap-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff"));
            else File.Move(temp, userPath);
        }
    }

    internal static class Program {
        internal static void Main()
        {
            // The current working directory is used as the root.
            BootstrapConfig.Ensure(Directory.GetCurrentDirectory());
        }
    }
}
