using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FendeTia.Stub;
using Xunit;

namespace FendeTia.Tests;

// CheckUpdate joins these with its WPF dialog, Process.Start and ExitAppFunc; Mono runs only these.
public class UpdateTests
{
    [Fact]
    public async Task NewerInstallerIsFoundAndADifferingDownloadIsRefused()
    {
        var port = LicenceTests.FreePort();
        var dir = TestEngine.TempDir();
        var installer = Path.Combine(dir, "FendeTia-Setup-5.2.0.exe");
        File.WriteAllBytes(installer, Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
        using var stub = new StubServer(port, dir).Start();
        var e = LicenceTests.EngineAt(port);
        var progress = new List<double>();
        e.UpdateProgress = (p, _) => progress.Add(p);

        var offer = await Engine.FetchUpdateOffer(e.cfg["server"]);
        Assert.Equal("520", offer?["code"]);
        var got = Path.Combine(e.cfgDir, "setup.exe");
        await e.DownloadUpdate(offer!, got);
        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(got));
        Assert.Equal(1, progress.Last());

        File.WriteAllBytes(installer, new byte[] { 1, 2, 3 }); // the served file no longer has the offered hash
        var again = Path.Combine(e.cfgDir, "again.exe");
        await Assert.ThrowsAsync<InvalidDataException>(() => e.DownloadUpdate(offer!, again));
        Assert.False(File.Exists(again));
    }

    [Fact]
    public async Task NothingNewerIsOffered()
    {
        var port = LicenceTests.FreePort();
        var dir = TestEngine.TempDir();
        using var stub = new StubServer(port, dir).Start();
        var server = "http://127.0.0.1:" + port;
        Assert.Null(await Engine.FetchUpdateOffer(server));
        File.WriteAllBytes(Path.Combine(dir, "FendeTia-Setup-" + Engine.VersionName + ".exe"), new byte[] { 1 });
        Assert.Null(await Engine.FetchUpdateOffer(server));
    }
}
