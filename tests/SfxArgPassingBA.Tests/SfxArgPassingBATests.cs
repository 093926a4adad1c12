using System;
using System.Diagnostics;
using Xunit;

namespace SfxArgPassingBA.Tests;

public class SfxArgPassingBATests
{
    /// <summary>
    /// Maps the test output folder to the stub's, so
    /// ".../tests/SfxArgPassingBA.Tests/bin/Debug/net10.0/" becomes
    /// ".../stubs/Burn/bin/Debug/net48/Burn.exe"; this relies on forward slashes and a trailing
    /// separator.
    /// </summary>
    private static readonly string BurnExe = AppContext.BaseDirectory
        .Replace("tests/SfxArgPassingBA.Tests", "stubs/Burn").Replace("net10.0", "net48") + "Burn.exe";

    // Runs the bundle as a user would: Burn's stand-in hosting the BA, with these arguments.
    private static (int ExitCode, string Output) RunBundle(params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        start.ArgumentList.Add(BurnExe);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        // Reading starts before waiting, so the child cannot block on a full output pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(60000), "The bundle did not quit");
        return (process.ExitCode, output.Result);
    }

    [Fact]
    public void ArgumentsPassToEveryPackageInstalledPresent()
    {
        // The expected CommandLineArgs keeps /q, the quoted INSTALLDIR and last, but none of the
        // four arguments between them.
        var (exitCode, output) = RunBundle("/q", "INSTALLDIR=/opt/my app", "-burn.clean.room", "BurnPipe.1", "secret", "42", "last");

        Assert.Equal(0, exitCode);
        Assert.Contains("Input parameter: \"INSTALLDIR=/opt/my app\"\n", output);
        Assert.Contains("Planned Package1: Present", output);
        Assert.Contains("Planned Package2: Present", output);
        Assert.Contains("Installing Package1 with CommandLineArgs: /q \"INSTALLDIR=/opt/my app\" last \n", output);
        Assert.Contains("Installing Package2 with CommandLineArgs: /q \"INSTALLDIR=/opt/my app\" last \n", output);
    }

    [Fact]
    public void OverLongLastArgumentIsLeftOut()
    {
        var (exitCode, output) = RunBundle("kept", new string('x', 4001));

        Assert.Equal(0, exitCode);
        Assert.Contains("Characters per argument exceeded. Input ignored", output);
        Assert.Contains("Installing Package1 with CommandLineArgs: kept \n", output);
    }

    [Theory]
    [InlineData(33000, "Command line too long")]
    [InlineData(4001, "Command parameter too long")]
    public void ErrorsQuitWithOneAndInstallNothing(int length, string error)
    {
        var (exitCode, output) = RunBundle(new string('x', length), "last");

        Assert.Equal(1, exitCode);
        Assert.Contains("Exception occured: " + error, output);
        Assert.DoesNotContain("Installing", output);
    }
}
