/*
 * Version and update check: versions parse and compare by SoldeNiaVersion's rules, the program's
 * version parses, and UpdateService asks the update server stand-in on loopback for newer builds.
 */
using System.Net;
using System.Net.Sockets;
using SoldeNia.ReviewStudio.Features.Version;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Versioning;
using SoldeNia.WPF.Shared.Toasts;

namespace SoldeNia.Tests;

public sealed class VersionTests : IDisposable
{
    private readonly DirectoryInfo root = Directory.CreateTempSubdirectory("updates");

    public void Dispose() => root.Delete(true);

    private static SoldeNiaVersion Parse(string s) => SoldeNiaVersion.TryParse(s, out var v) ? v : throw new FormatException(s);

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private void Installer(string container, string name, int year)
    {
        var file = Path.Combine(root.CreateSubdirectory(container).FullName, name);
        File.WriteAllText(file, name);
        File.SetLastWriteTimeUtc(file, new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc));
    }

    [Fact]
    public void VersionsParseAndCompareByTheirRules()
    {
        var v = Parse("v1.2.3.4");
        Assert.Equal((1, 2, 3, 4, DeploymentEnvironments.Production), (v.Major, v.Minor, v.Revision, v.Build, v.Environment));
        Assert.Equal(DeploymentEnvironments.Beta, Parse("1.2.3-beta").Environment);
        Assert.Equal(DeploymentEnvironments.Dev, Parse("1.2.3-develop").Environment);
        var rc = Parse("1.2.3-rc.2+build.7");
        Assert.Equal((DeploymentEnvironments.ReleaseCandidate, 2), (rc.Environment, rc.Candidate));
        Assert.Equal(0, Parse("1.2.3+build.7").Candidate);

        Assert.True(Parse("1.10.0") > Parse("1.9.9"));
        Assert.True(Parse("1.2.3.5") > Parse("1.2.3.4"));
        Assert.True(Parse("1.0.0") > Parse("2.0.0-beta")); // the environment ranks first
        Assert.Equal(Parse("v1.2.3"), Parse("1.2.3.0"));
        Assert.True(Parse("1.2.3").Equals(new Version(1, 2, 3)));
        Assert.Equal(0, Parse("1.2.3").CompareTo(new Version(1, 2, 3)));

        foreach (var bad in new[] { "", "1.2", "1.02.3", "x.y.z", "1.2.3.4.5" })
            Assert.False(SoldeNiaVersion.TryParse(bad, out _));
    }

    [Fact]
    public void ProgramVersionParses()
    {
        var service = new VersionService();
        Assert.True(SoldeNiaVersion.TryParse(service.Version, out var v));
        Assert.Equal("v" + v, service.DisplayVersion);
    }

    [Fact]
    public void GetLatestVersionPicksTheNewestInstaller()
    {
        var files = new[] { "RS-1.2.3.exe", "RS-1.10.0.exe", "RS-1.9.9.9.exe" }.Select(n => new FileInfo(n));
        Assert.Equal("RS-1.10.0.exe", UpdateService.GetLatestVersion(files).Name);

        // Installers without a version: the one created last, across a year's end.
        var (older, newer) = (new FileInfo(Path.Combine(root.FullName, "Setup.exe")), new FileInfo(Path.Combine(root.FullName, "Setup new.exe")));
        File.WriteAllText(older.FullName, "");
        File.WriteAllText(newer.FullName, "");
        File.SetCreationTime(older.FullName, new DateTime(2025, 12, 1));
        File.SetCreationTime(newer.FullName, new DateTime(2026, 1, 5));
        Assert.Equal("Setup new.exe", UpdateService.GetLatestVersion([older, newer]).Name);
    }

    [Fact]
    public async Task UpdateServiceFindsNewerBuildsOnTheServer()
    {
        Installer("dalvorix", "ReviewStudio-1.2.3.exe", 2020);
        Installer("dalvorix", "ReviewStudio-1.3.0.exe", 2030);
        Installer("dalvorix-develop", "ReviewStudio-1.4.0-develop.exe", 2030);
        using var server = new UpdateServer.Server(root.FullName, FreePort());
        server.Start();

        var service = new UpdateService("dalvorix", "1.2.3", new Toasts(), server.Address);
        Assert.True(await service.HasUpdateAsync());
        Assert.Equal(Parse("1.2.3"), await service.GetLatestVersionAsync(Parse("1.2.9")));
        Assert.Equal(Parse("1.2.3"), await service.GetLatestVersionAsync(new DateTime(2025, 1, 1)));

        using var http = new HttpClient { BaseAddress = server.Address };
        var link = await http.GetStringAsync("/api/getlinktolatest/dalvorix");
        Assert.EndsWith("/dalvorix/ReviewStudio-1.3.0.exe", link);
        Assert.Equal("ReviewStudio-1.3.0.exe", await http.GetStringAsync(link));

        Assert.False(await new UpdateService("dalvorix", "1.3.0", new Toasts(), server.Address).HasUpdateAsync());

        service.SetEnvironment(DeploymentEnvironments.Dev);
        Assert.Equal(Parse("1.4.0-develop"), await service.GetLatestVersionAsync());
        service.SetEnvironment(DeploymentEnvironments.Production);
        Assert.Equal(Parse("1.3.0"), await service.GetLatestVersionAsync());
    }

    [Fact]
    public async Task AServerThatDoesNotAnswerGivesNoUpdate()
    {
        var service = new UpdateService("dalvorix", "1.2.3", new Toasts(), new Uri($"http://localhost:{FreePort()}/"));
        string? failed = null;
        service.VersionCheckFailed += (_, address) => failed = address;

        Assert.False(await service.HasUpdateAsync());
        Assert.NotNull(failed);
    }

    private sealed class Toasts : IToasterService
    {
        public void ShowError(string message) { }
        public void ShowInformation(string message) { }
        public void ShowWarning(string message) { }
        public Task ErrorAsync(string title, string message, CancellationToken ct = default) => Task.CompletedTask;
        public Task ErrorAsync(Action<Toast> configure, CancellationToken ct = default) => Task.CompletedTask;
        public Task CompleteAsync(Action<Toast> configure, CancellationToken ct = default) => Task.CompletedTask;
    }
}
