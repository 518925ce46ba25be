/*
 * Builds a video input for the requested kind by resolving services on each call and turning the
 * kind into a MediaLooks input configuration. The Rayfin and IP camera kinds take the first
 * registered ONVIF camera whose IsRayfin flag matches and open an RTSP address built from its IP.
 * The capture card kind opens the first device with its first line and first format. A lookup that
 * finds nothing throws InvalidOperationException instead of returning null.
 */
using System;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using SoldeNia.WPF.Features.Onvif;
using SoldeNia.WPF.Features.VideoInputs.MediaLooks;
using SoldeNia.WPF.Shared.Abstractions;

namespace SoldeNia.WPF.Features.VideoInputs
{
    public class VideoInputFactory : IVideoInputFactory
    {
        private readonly IServiceProvider services;

        public VideoInputFactory(IServiceProvider services)
        {
            this.services = services;
        }

        public IVideoInput Create(VideoInputKind kind)
        {
            // Resolved before the switch, so this runs even for a kind that the default branch
            // then rejects.
            var mediaLooks = services.GetRequiredService<IMediaLooksVideoInputService>();
            switch (kind)
            {
                case VideoInputKind.Rayfin:
                    return mediaLooks.Open(Rtsp(FindCamera(camera => camera.IsRayfin, "Rayfin camera")));
                case VideoInputKind.IpCamera:
                    return mediaLooks.Open(Rtsp(FindCamera(camera => !camera.IsRayfin, "IP camera")));
                case VideoInputKind.CaptureCard:
                    CaptureDeviceConfiguration device = mediaLooks.GetCaptureDeviceConfigurations().FirstOrDefault()
                        ?? throw new InvalidOperationException("No capture card found.");
                    // A device with no lines still opens, with an empty line name and an empty
                    // format. A line with no formats likewise gets an empty format.
                    CaptureLineConfiguration? line = device.Inputs.FirstOrDefault();
                    return mediaLooks.Open(new MediaLooksInputConfiguration(MediaLooksInputType.CaptureDevice, device.Name,
                        line?.Name ?? string.Empty, line?.Formats.FirstOrDefault() ?? string.Empty));
                default:
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown video input kind.");
            }
        }

        private static MediaLooksInputConfiguration Rtsp(OnvifCamera camera) =>
            new(MediaLooksInputType.Rtsp, $"rtsp://{camera.IP}/");

        private OnvifCamera FindCamera(Func<OnvifCamera, bool> match, string what) =>
            services.GetRequiredService<IOnvifCameraRegistry>().Cameras.FirstOrDefault(match)
                ?? throw new InvalidOperationException($"No {what} has been found on the network.");
    }
}
