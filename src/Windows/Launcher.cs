/*
 * Unpacks a zipped player embedded as a manifest resource into a per-user folder named by the
 * resource's SHA-256 hash, then starts the unpacked executable and returns. Main hashes the
 * stream, rewinds it, and calls PreparePlayer only when that folder lacks the executable, so an
 * unchanged package is unpacked once and reused on later launches. Any exception ends in an error
 * message box and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static class Launcher
{
    private const string PlayerName = "Dortatia.exe";

    [STAThread]
    private static int Main()
    {
        try
        {
            string installPath;
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dortatia.Package"))
            using (SHA256 sha = SHA256.Create())
            {
                if (payload == null)
                {
                    throw new InvalidDataException("Os arquivos do Dortatia estão ausentes.");
                }

                // The hash becomes 64 lowercase hex characters with no dashes, so each distinct
                // package content gets its own folder.
                string fingerprint = BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", string.Empty).ToLowerInvariant();
                // ComputeHash reads the stream to its end, so it must be rewound before the zip
                // reader can start at the first byte.
                payload.Position = 0;

                string root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Dortatia Windows",
                    "Programa");
                installPath = Path.Combine(root, fingerprint);

                if (!File.Exists(Path.Combine(installPath, PlayerName)))
                {
                    PreparePlayer(payload, root, installPath);
                }
            }

            using (Process player = Process.Start(new ProcessStartInfo(Path.Combine(installPath, PlayerName))
            {
                WorkingDirectory = installPath,
                UseShellExecute = false
            }))
            {
                if (player == null)
                {
                    throw new InvalidOperationException("O player não iniciou.");
                }
            }

            return 0;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "Falha ao abrir o Dortatia.\n\n" + exception.Message,
                "Dortatia para Windows",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void PreparePlayer(Stream payload, string root, string installPath)
    {
        // Extracting into a unique sibling folder first means installPath appears only after a
        // complete extraction.
        string temporary = Path.Combine(root, "novo-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);

        try
        {
            // leaveOpen is true, so disposing the archive leaves the payload stream open for
            // Main's using block to dispose.
            using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read, true))
            {
                archive.ExtractToDirectory(temporary);
            }

            if (!File.Exists(Path.Combine(temporary, PlayerName)))
            {
                throw new InvalidDataException("O executável interno não está disponível.");
            }

            try
            {
                Directory.Move(temporary, installPath);
            }
            catch (IOException)
            {
                // If another launch already moved the same package into place, the existing
                // executable is accepted; otherwise the error propagates.
                if (!File.Exists(Path.Combine(installPath, PlayerName)))
                {
                    throw;
                }
            }
        }
        finally
        {
            // After a successful move this folder no longer exists, so this only removes leftovers
            // from a failed extraction or move.
            if (Directory.Exists(temporary))
            {
                Directory.Delete(temporary, true);
            }
        }
    }
}
