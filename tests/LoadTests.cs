/*
 * Tests the subassembly library as a separate host process loads it. Each test copies the built
 * host and the proxy template into one temp directory and the library into another, runs the host
 * under mono with a list of method names, then checks the printed lines, the exit code and whether
 * a proxy DLL appears beside the library. The template's contents and its write time relative to
 * the proxy decide which outcome each test expects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class LoadTests : IDisposable
{
    /// <summary>
    /// Goes up four levels from the test output directory to the folder that holds both the stubs
    /// and src build outputs.
    /// </summary>
    static readonly string Built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    const string Proxy = "2507d58bc3594227bfaba7f348fc3683_Proxy.dll";
    /// <summary>
    /// Each call that goes through the proxy is expected to print one such line, with {0} filled by
    /// the method name.
    /// </summary>
    const string Line = "Combibord_light_V2021.{0}: 2507d58bc3594227bfaba7f348fc3683, 13.0.1361.0";

    /// <summary>
    /// Separate directories keep the host and template apart from the library, so the tests can see
    /// where the proxy lands; xUnit builds a new instance per test, so tests share no files.
    /// </summary>
    readonly string hostDir = Directory.CreateTempSubdirectory().FullName;
    readonly string libDir = Directory.CreateTempSubdirectory().FullName;
    string Template => Path.Combine(hostDir, "ProxyDllTemplate.tpl");
    string ProxyFile => Path.Combine(libDir, Proxy);

    public LoadTests()
    {
        File.Copy(Path.Combine(Built, "stubs/Host/bin/Debug/net48/Host.exe"), Path.Combine(hostDir, "Host.exe"));
        File.Copy(Path.Combine(Built, "stubs/Host/ProxyDllTemplate.tpl"), Template);
        File.Copy(Path.Combine(Built, "src/bin/Debug/net48/Combibord_light_V2021.dll"), Path.Combine(libDir, "Combibord_light_V2021.dll"));
    }

    public void Dispose()
    {
        // The recursive delete also removes the proxy that the library wrote.
        Directory.Delete(hostDir, true);
        Directory.Delete(libDir, true);
    }

    (int, string) Run(string methods)
    {
        // The method list is passed unquoted, so each space-separated name becomes its own host
        // argument and one Invoke.
        var start = new ProcessStartInfo("mono", $"\"{hostDir}/Host.exe\" \"{libDir}/Combibord_light_V2021.dll\" {methods}") { RedirectStandardOutput = true };
        using var host = Process.Start(start)!;
        // Reading to the end before WaitForExit keeps the child from blocking on a full output
        // pipe.
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return (host.ExitCode, output);
    }

    [Fact]
    public void FirstLoadBuildsProxyBesideLibraryAndForwardsEveryCall()
    {
        var (exitCode, output) = Run("GetLogicalNames GetInputParameters GetOutputParameters Draw");
        Assert.Equal(0, exitCode);
        Assert.Equal(string.Join("\n", new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" }
            .Select(method => string.Format(Line, method))) + "\n", output);
        Assert.True(File.Exists(ProxyFile));
        // The proxy must be written next to the library, not beside the host or template.
        Assert.False(File.Exists(Path.Combine(hostDir, Proxy)));
    }

    [Fact]
    public void OnlyTemplateNewerThanProxyRebuildsIt()
    {
        Run("Draw");
        File.WriteAllText(Template, File.ReadAllText(Template).Replace("%Version_Proxy%", "%Version_Proxy% rebuilt"));
        // A template older than the proxy must keep the old proxy, so the added suffix must not
        // show; a template a minute newer must rebuild it with the suffix.
        File.SetLastWriteTime(Template, File.GetLastWriteTime(ProxyFile).AddMinutes(-1));
        Assert.Equal(string.Format(Line, "Draw") + "\n", Run("Draw").Item2);
        File.SetLastWriteTime(Template, File.GetLastWriteTime(ProxyFile).AddMinutes(1));
        Assert.Equal(string.Format(Line, "Draw") + " rebuilt\n", Run("Draw").Item2);
    }

    [Fact]
    public void TemplateThatDoesNotCompileFailsCallsAndLeavesNoProxy()
    {
        File.WriteAllText(Template, "not C#");
        var (exitCode, output) = Run("Draw GetLogicalNames");
        Assert.Equal(1, exitCode);
        Assert.StartsWith("Draw failed: System.ApplicationException: Failed to compile assembly from source!", output);
        Assert.Contains("\nGetLogicalNames failed: System.ApplicationException: Failed to compile assembly from source!", output);
        // The compiler's own error codes are expected to be carried in the message.
        Assert.Contains(": error CS", output);
        Assert.False(File.Exists(ProxyFile));
    }

    [Fact]
    public void ProxyWithoutItsTypeFailsCallsWithTheCause()
    {
        // Renaming the namespace still compiles, but the proxy then lacks the type that is looked
        // up.
        File.WriteAllText(Template, File.ReadAllText(Template).Replace("namespace Autodesk.SubassemblyComposer.CivilRuntime", "namespace Other"));
        var (exitCode, output) = Run("Draw");
        Assert.Equal(1, exitCode);
        Assert.StartsWith("Draw failed: System.TypeLoadException: ", output);
    }

    [Fact]
    public void ProxyPresentWithoutTemplateIsLoaded()
    {
        Run("Draw");
        // With the template gone, the proxy from the first run must still be loaded as it is.
        File.Delete(Template);
        var (exitCode, output) = Run("Draw");
        Assert.Equal(0, exitCode);
        Assert.Equal(string.Format(Line, "Draw") + "\n", output);
    }
}
