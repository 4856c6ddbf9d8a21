/*
 * Each test runs the installer executable against its own temporary home folder, which Dispose
 * deletes afterwards. Start launches a process with that environment and Run waits for its exit
 * code. The tests then check the files under the target root and the leftovers in the temp folder.
 * One test rebuilds the installer from a package without node.exe to reach its failure path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Runs the built installer with Mono as a separate process, from stubs/, with TMPDIR and HOME in a
// fresh folder so nothing outside it is touched.
public class InstallerTests : IDisposable
{
    /// <summary>
    /// Four levels up from the test output folder is taken as the repository root, from which the
    /// installer and stubs paths are resolved.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Installer = Path.Combine(Repo, "src", "bin", "Debug", "net48", "PasarInstaller.exe");
    readonly string home = Directory.CreateTempSubdirectory("pasar-test-").FullName;
    /// <summary>
    /// Each read creates tmp if it is absent and returns the same path.
    /// </summary>
    string Temp => Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName;

    /// <summary>
    /// xUnit builds a new instance per test, so this removes only that test's home, root, build
    /// output and tmp.
    /// </summary>
    public void Dispose() { Directory.Delete(home, true); }

    Process Start(string file, string arguments)
    {
        var start = new ProcessStartInfo(file, arguments) { WorkingDirectory = Path.Combine(Repo, "stubs") };
        start.Environment["TMPDIR"] = Temp;
        start.Environment["HOME"] = home;
        return Process.Start(start);
    }

    static int Run(Process process)
    {
        // ExitCode is read before the using block disposes the process.
        using (process) { process.WaitForExit(); return process.ExitCode; }
    }

    [Fact]
    public void TestRootInstallsThePackageAndRemovesTheWorkFolder()
    {
        string root = Path.Combine(home, "root");
        Assert.Equal(0, Run(Start("mono", $"\"{Installer}\" --test-root \"{root}\"")));
        Assert.True(File.Exists(Path.Combine(root, "native", "windows", "install.ps1")));
        Assert.True(File.Exists(Path.Combine(root, "runtime", "node.exe")));
        Assert.Empty(Directory.GetDirectories(Temp, "PasAR-*"));
        // A root given with a trailing backslash still ends its argument; pwsh takes it for a separator.
        string other = Path.Combine(home, "other");
        // Two backslashes before the closing quote collapse to one, so the quote still ends the
        // argument.
        Assert.Equal(0, Run(Start("mono", $"\"{Installer}\" --test-root \"{other}\\\\\"")));
        Assert.True(File.Exists(Path.Combine(other, "native", "windows", "install.ps1")));
    }

    [Fact]
    public void PackageWithoutNodeEndsInTheDownloadErrorAndLeavesNoNode()
    {
        string stubPackage = Path.Combine(Repo, "stubs", "package"), package = Path.Combine(home, "package");
        foreach (string file in Directory.GetFiles(stubPackage, "*", SearchOption.AllDirectories))
        {
            if (Path.GetFileName(file) == "node.exe") continue;
            string copy = Path.Combine(package, Path.GetRelativePath(stubPackage, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        string output = Path.Combine(home, "out");
        // Separate output and intermediate folders under home keep this build from overwriting the
        // Installer output other tests run.
        Assert.Equal(0, Run(Process.Start("dotnet", $"build \"{Path.Combine(Repo, "src")}\" --no-restore -p:PasARPackage=\"{package}\" -o \"{output}\" -p:IntermediateOutputPath=\"{Path.Combine(home, "obj")}/\"")));
        string root = Path.Combine(home, "root");
        Assert.Equal(1, Run(Start("mono", $"\"{Path.Combine(output, "PasarInstaller.exe")}\" --test-root \"{root}\"")));
        Assert.Contains("No se pudo descargar un componente de PasAR", File.ReadAllText(Path.Combine(root, "installer-error.txt")));
        Assert.Empty(Directory.GetFiles(Temp, "node.exe", SearchOption.AllDirectories));
    }

    [Fact]
    public void WindowInstallsIntoTheDefaultRoot()
    {
        string script = Path.Combine(home, ".local", "share", "PasAR", "native", "windows", "install.ps1");
        using Process process = Start("mono", $"\"{Installer}\"");
        // Polls every 500 ms for at most 240 tries, about two minutes, then kills the process
        // either way.
        for (int i = 0; i < 240 && !File.Exists(script); i++) Thread.Sleep(500);
        process.Kill();
        Assert.True(File.Exists(script));
    }
}
