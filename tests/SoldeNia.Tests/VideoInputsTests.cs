/*
 * Live video inputs in a stage tile, joined as AddSoldeNiaWpf joins them, on the MPlatform
 * stand-in: the factory gives each kind its input (cameras from the registry, cards from the
 * cached device list) or refuses; RTSP streams and capture cards open; the registry upserts and
 * reports discovery; camera names split from their versions. The cameras are OnvifCamera values
 * and a detector fake: multicast DNS itself is not run here (no multicast on loopback); an
 * announcement's camera is read from its records as the detector reads it.
 */
using System.Net;
using Makaretu.Dns;
using Microsoft.Extensions.DependencyInjection;
using MPLATFORMLib;
using SoldeNia.WPF.Features.Onvif;
using SoldeNia.WPF.Features.VideoInputs;
using SoldeNia.WPF.Features.VideoInputs.MediaLooks;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Extensions;
using SoldeNia.WPF.Shared.Dispatch;

namespace SoldeNia.Tests;

public sealed class VideoInputsTests : IDisposable
{
    private readonly ServiceProvider services;

    public VideoInputsTests()
    {
        MLiveClass.Devices.Clear();
        MLiveClass.Devices["Card 1"] = new Dictionary<string, string[]> { ["SDI 1"] = ["1080i50", "720p50"], ["SDI 2"] = [] };
        services = new ServiceCollection().AddSoldeNiaWpf()
            .AddSingleton<IUiDispatcher, InlineDispatcher>().AddSingleton<IZeroConfDetector, FakeDetector>().BuildServiceProvider();
    }

    public void Dispose() => services.Dispose();

    private IMediaLooksVideoInputService MediaLooks => services.GetRequiredService<IMediaLooksVideoInputService>();

    private static string Uri(IVideoInput input) => ((IMediaLooksMixerSource)input).MixerSourceUri;

    [Fact]
    public async Task EachKindGivesItsInputAndNoneIsRefused()
    {
        var registry = services.GetRequiredService<IOnvifCameraRegistry>();
        registry.Upsert(new OnvifCamera("Rayfin Video Camera v2.3", "10.0.0.5"));
        registry.Upsert(new OnvifCamera("Dome v1", "10.0.0.6"));
        var factory = services.GetRequiredService<IVideoInputFactory>();

        Assert.Equal("rtsp://10.0.0.5/", Uri(factory.Create(VideoInputKind.Rayfin)));
        Assert.Equal("rtsp://10.0.0.6/", Uri(factory.Create(VideoInputKind.IpCamera)));
        var card = factory.Create(VideoInputKind.CaptureCard);
        Assert.Equal("Card 1/SDI 1/1080i50", Uri(card));
        await card.DisposeAsync();
        Assert.Throws<ArgumentOutOfRangeException>(() => factory.Create(VideoInputKind.None));
        Assert.Throws<ArgumentOutOfRangeException>(() => factory.Create((VideoInputKind)99));
    }

    [Fact]
    public void CamerasAndCardsThatAreNotThereAreRefused()
    {
        MLiveClass.Devices.Clear();
        var factory = services.GetRequiredService<IVideoInputFactory>();
        Assert.Throws<InvalidOperationException>(() => factory.Create(VideoInputKind.Rayfin));
        Assert.Throws<InvalidOperationException>(() => factory.Create(VideoInputKind.IpCamera));
        Assert.Throws<InvalidOperationException>(() => factory.Create(VideoInputKind.CaptureCard));
    }

    [Fact]
    public void AnRtspStreamOpensWithItsCredentials()
    {
        var input = MediaLooks.Open(new MediaLooksInputConfiguration(MediaLooksInputType.Rtsp, "rtsp://10.0.0.7:554/live",
            username: "admin", password: "p@ss", transport: RtspTransport.Tcp));
        Assert.Equal("rtsp://admin:p%40ss@10.0.0.7:554/live", Uri(input));
        Assert.Equal("rtsp://10.0.0.7:554/live", input.ToString());
        Assert.Throws<ArgumentException>(() => MediaLooks.Open(new MediaLooksInputConfiguration(MediaLooksInputType.Rtsp, "http://10.0.0.7/")));
    }

    [Fact]
    public void ACaptureCardOpensOnItsLineAndFormatAndAnUnknownOneIsRefused()
    {
        var input = MediaLooks.Open(new MediaLooksInputConfiguration(MediaLooksInputType.CaptureDevice, "Card 1", "SDI 1", "720p50"));
        Assert.Equal("Card 1/SDI 1/720p50", Uri(input));
        Assert.Throws<ArgumentException>(() => MediaLooks.Open(new MediaLooksInputConfiguration(MediaLooksInputType.CaptureDevice, "Card 9")));
        Assert.Throws<ArgumentException>(() => MediaLooks.Open(new MediaLooksInputConfiguration(MediaLooksInputType.CaptureDevice, "Card 1", "SDI 2", "720p50")));
    }

    [Fact]
    public async Task CaptureDevicesListFromTheCacheUntilRefreshed()
    {
        var device = Assert.Single(MediaLooks.GetCaptureDeviceConfigurations());
        Assert.Equal(["SDI 1", "SDI 2"], device.Inputs.Select(line => line.Name));
        Assert.Equal(["1080i50", "720p50"], device.Inputs[0].Formats);

        MLiveClass.Devices["Card 2"] = new Dictionary<string, string[]> { ["HDMI"] = ["1080p25"] };
        Assert.Equal(["Card 1"], MediaLooks.GetCaptureDevices());
        Assert.Equal(2, (await MediaLooks.RefreshCaptureDeviceConfigurationsAsync()).Count);
        Assert.Equal(["Card 1", "Card 2"], MediaLooks.GetCaptureDevices());
    }

    [Fact]
    public async Task DiscoveryUpsertsWhatItFindsAndReportsItsState()
    {
        var registry = services.GetRequiredService<IOnvifCameraRegistry>();
        var states = new List<bool>();
        int changes = 0;
        registry.DiscoveryStateChanged += (_, _) => states.Add(registry.IsDiscoveryInProgress);
        registry.CamerasChanged += (_, _) => changes++;
        registry.Upsert(new OnvifCamera("Rayfin v1.0", "10.0.0.5"));

        await services.GetRequiredService<OnvifCameraDiscovery>().DiscoverAsync();

        Assert.Equal([true, false], states);
        Assert.Equal(["Dome", "Rayfin v2.0"], registry.Cameras.Select(camera => camera.Name));
        Assert.Equal(3, changes);
        registry.Upsert(new OnvifCamera("Dome", "10.0.0.6"));
        Assert.Equal(3, changes);
    }

    [Fact]
    public void ACameraAnnouncedWithAnIPv6AndAnIPv4RecordIsReachedAtItsIPv4Address()
    {
        var announcement = new ServiceInstanceDiscoveryEventArgs
        {
            ServiceInstanceName = new DomainName("Dome v1._rtsp._tcp.local"),
            Message = new Message
            {
                Answers = { AddressRecord.Create("dome.local", IPAddress.Parse("fe80::1")) },
                AdditionalRecords = { AddressRecord.Create("dome.local", IPAddress.Parse("10.0.0.6")) },
            },
        };

        var camera = ZeroConfDetector.CameraOf(announcement)!;
        services.GetRequiredService<IOnvifCameraRegistry>().Upsert(new OnvifCamera(camera.Name, camera.IP));

        Assert.Equal("rtsp://10.0.0.6/", Uri(services.GetRequiredService<IVideoInputFactory>().Create(VideoInputKind.IpCamera)));
    }

    [Theory]
    [InlineData("Rayfin Video Camera v2.3", "Rayfin Video Camera", "2.3", true)]
    [InlineData("Rayfin Video Camera", "Rayfin Video Camera", "", true)]
    [InlineData("Dome V10", "Dome", "10", false)]
    [InlineData("Vivid v", "Vivid v", "", false)]
    public void NamesSplitFromTheirVersions(string name, string versionless, string version, bool isRayfin)
    {
        var camera = new OnvifCamera(name, "10.0.0.5");
        Assert.Equal((versionless, version, isRayfin), (camera.VersionlessName, camera.Version, camera.IsRayfin));
    }

    private sealed class FakeDetector(IOnvifCameraRegistry registry) : IZeroConfDetector
    {
        public Task<IEnumerable<CameraInfo>> GetCamerasAsync()
        {
            Assert.True(registry.IsDiscoveryInProgress);
            return Task.FromResult<IEnumerable<CameraInfo>>([new("Rayfin v2.0", "10.0.0.5"), new("Dome", "10.0.0.6")]);
        }
    }
}
