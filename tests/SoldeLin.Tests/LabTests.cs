/*
 * Starts the laboratory server from the repository's build output once for the test class, waits
 * for its ready line, and sets SOLDELIN_LAB for the program's built-in test modes. Each test calls
 * Program.Main with one integration switch and expects exit code 0. Disposal clears the variable,
 * stops the server and deletes the account fixture file.
 */
using System.Diagnostics;
using SoldeLin.Linux;
using Xunit;

namespace SoldeLin.Tests;

/// <summary>Starts the laboratory server stand-in (stubs/LabServer) once for the lab tests.</summary>
public sealed class LabServerFixture : IDisposable
{
    readonly Process server;
    /// <summary>
    /// A per-process path in the temp folder, given to the server and to the account test through
    /// SOLDELIN_ACCOUNT_FIXTURE.
    /// </summary>
    public readonly string Fixture = Path.Combine(Path.GetTempPath(), "soldelin-lab-account-" + Environment.ProcessId + ".json");
    public LabServerFixture()
    {
        // tests/SoldeLin.Tests/bin/<configuration>/net10.0/ → the repository root is five folders up.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var root = output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // output.Parent.Name is the build configuration folder, reused so the server built with
        // the same configuration is started.
        start.ArgumentList.Add(Path.Combine(root, "stubs", "LabServer", "bin", output.Parent.Name, "net10.0", "LabServer.dll"));
        start.Environment["SOLDELIN_ACCOUNT_FIXTURE"] = Fixture;
        server = Process.Start(start)!;
        string? line;
        // Blocks until a line starts with LAB SERVER READY; if the output ends first, line is null
        // and the assertion fails.
        while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("LAB SERVER READY")) { }
        Assert.NotNull(line);
        // Set only after the server is ready.
        Environment.SetEnvironmentVariable("SOLDELIN_LAB", "1");
    }
    /// <summary>
    /// Kill is followed by WaitForExit, so the fixture file is deleted only once the server has
    /// exited.
    /// </summary>
    public void Dispose() { Environment.SetEnvironmentVariable("SOLDELIN_LAB", null); server.Kill(); server.WaitForExit(); File.Delete(Fixture); }
}

public class LabTests : IClassFixture<LabServerFixture>
{
    readonly LabServerFixture lab;
    public LabTests(LabServerFixture lab) => this.lab = lab;

    [Fact]
    public void ViewerConnectsByIdAndSeesTheHostScreen() => Assert.Equal(0, Program.Main(new[] { "--integration-test" }));

    [Fact]
    public void FreshInstallationGetsAServerIssuedId() => Assert.Equal(0, Program.Main(new[] { "--identity-lab-test" }));

    [Fact]
    public void AccountCodeRunsAgainstTheSignInStandIn()
    {
        // Also set in this process, so the account test mode uses the same file the server was
        // given.
        Environment.SetEnvironmentVariable("SOLDELIN_ACCOUNT_FIXTURE", lab.Fixture);
        Assert.Equal(0, Program.Main(new[] { "--account-lab-test" }));
    }
}
