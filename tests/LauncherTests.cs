/*
 * Tests the launcher in the Windows assembly in two ways: one test runs the whole program under
 * mono with its home moved to a temporary folder and checks the installed player files, and two
 * call its private static PreparePlayer through reflection with an in-memory zip, a root folder
 * and an install path. Each test works in its own fresh folder under the temporary path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

public class LauncherTests
{
    static readonly Assembly Windows = Assembly.Load("Windows");
    /// <summary>
    /// Invoke wraps anything PreparePlayer throws in a TargetInvocationException, which is why the
    /// refusal test checks InnerException.
    /// </summary>
    static readonly MethodInfo PreparePlayer = Windows.GetType("Launcher").GetMethod("PreparePlayer", BindingFlags.NonPublic | BindingFlags.Static);

    static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    /// <summary>
    /// Builds a zip with one empty entry; leaveOpen keeps the stream usable after the archive
    /// writes its directory on dispose, and the position is rewound so the reader starts at the
    /// first byte.
    /// </summary>
    static MemoryStream Zip(string entry)
    {
        MemoryStream zip = new();
        using (ZipArchive archive = new(zip, ZipArchiveMode.Create, true))
            archive.CreateEntry(entry);
        zip.Position = 0;
        return zip;
    }

    [Fact]
    public void InstallsThePlayerAndStartsIt()
    {
        string home = NewFolder();
        ProcessStartInfo start = new("mono", '"' + Windows.Location + '"') { UseShellExecute = false };
        // Both variables point at the temporary folder, and the assertions below look for the
        // install under it.
        start.EnvironmentVariables["HOME"] = start.EnvironmentVariables["XDG_DATA_HOME"] = home;
        try
        {
            using Process launcher = Process.Start(start);
            Assert.True(launcher.WaitForExit(60000));
            Assert.Equal(0, launcher.ExitCode);
            // The expected folder is the lowercase hex SHA-256 of the embedded package:
            // BitConverter gives "AB-CD-…", which becomes "abcd…".
            string fingerprint = BitConverter.ToString(SHA256.Create().ComputeHash(Windows.GetManifestResourceStream("Dortatia.Package")));
            string installed = Path.Combine(home, "Dortatia Windows", "Programa", fingerprint.Replace("-", "").ToLowerInvariant());
            Assert.True(File.Exists(Path.Combine(installed, "Dortatia.exe")));
            Assert.True(File.Exists(Path.Combine(installed, "player", "index.html")));
        }
        finally
        {
            // Ends the player that the launcher started: its command line names the install under this home.
            foreach (string process in Directory.GetDirectories("/proc"))
                if (File.Exists(process + "/cmdline") && File.ReadAllText(process + "/cmdline").Contains(home))
                    Process.GetProcessById(int.Parse(Path.GetFileName(process))).Kill();
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public void RefusesAPackageWithoutThePlayer()
    {
        string root = NewFolder();

        var error = Assert.Throws<TargetInvocationException>(() => PreparePlayer.Invoke(null, new object[] { Zip("outro.txt"), root, root + "/versao" }));

        Assert.IsType<InvalidDataException>(error.InnerException);
        // No folder may remain under root, so a rejected package leaves no partial install.
        Assert.Empty(Directory.GetDirectories(root));
    }

    [Fact]
    public void KeepsThePlayerThatAnotherLauncherInstalled()
    {
        string root = NewFolder();
        string installPath = Directory.CreateDirectory(root + "/versao").FullName;
        File.WriteAllText(installPath + "/Dortatia.exe", "");

        PreparePlayer.Invoke(null, new object[] { Zip("Dortatia.exe"), root, installPath });

        // Root must still hold only the existing install folder, so no extraction folder is left
        // beside it.
        Assert.Equal(new[] { installPath }, Directory.GetDirectories(root));
    }
}
