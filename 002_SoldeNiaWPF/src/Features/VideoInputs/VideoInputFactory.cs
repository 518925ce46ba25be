using System;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using SoldeNia.WPF.Features.Messages;
using SoldeNia.WPF.Features.RayfinInputs.Models;
using SoldeNia.WPF.Features.VideoInputs.Models;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Services;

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
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown video input kind.");
        }
    }
}
