/*
 * Extracts one zip entry to a destination path, checking SHA-256 digests of the archive and of the
 * extracted entry against expected hex strings. Main writes the entry to a ".part" file, replaces
 * the destination only after the second check passes, and returns a distinct exit code for each
 * failing stage.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

internal class DependencyExtractor
{
    /// <summary>
    /// BitConverter gives text like "AB-CD"; the dashes are stripped and the letters lowered,
    /// yielding "abcd".
    /// </summary>
    private static string Hash(string file)
    {
        using (SHA256 sha256 = SHA256.Create())
        using (FileStream stream = File.OpenRead(file))
        {
            return BitConverter.ToString(sha256.ComputeHash(stream))
                .Replace("-", string.Empty)
                .ToLowerInvariant();
        }
    }

    private static int Main(string[] args)
    {
        // args: zip path, entry path, expected zip sha256, expected entry sha256, destination path.
        if (args.Length != 5)
        {
            return 2;
        }

        string temporary = args[4] + ".part";
        try
        {
            // The pinned zip is verified before extraction.
            if (!string.Equals(Hash(args[0]), args[2], StringComparison.OrdinalIgnoreCase))
            {
                return 20;
            }
            using (ZipArchive archive = ZipFile.OpenRead(args[0]))
            {
                ZipArchiveEntry entry = archive.GetEntry(args[1]);
                // Rejects missing or empty entries and caps the declared uncompressed size at 200
                // MiB (209,715,200 bytes).
                if (entry == null || entry.Length <= 0 || entry.Length > 200L * 1024L * 1024L)
                {
                    return 21;
                }
                using (Stream source = entry.Open())
                using (FileStream destination = new FileStream(
                    temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    source.CopyTo(destination);
                }
            }
            // The extracted file is verified before installation.
            if (!string.Equals(Hash(temporary), args[3], StringComparison.OrdinalIgnoreCase))
            {
                return 22;
            }
            // File.Move throws if the target already exists, so the old file is removed first.
            if (File.Exists(args[4]))
            {
                File.Delete(args[4]);
            }
            File.Move(temporary, args[4]);
            return 0;
        }
        catch (Exception)
        {
            return 23;
        }
        finally
        {
            // After a successful move no temporary file remains; cleanup I/O errors are swallowed
            // so the exit code already chosen stands.
            try
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
