/*
 * Declares an async-disposable video input and a factory that creates inputs by kind.
 */
using System;

namespace SoldeNia.WPF.Features.VideoInputs
{
    public interface IVideoInput : IAsyncDisposable
    {
    }

    public interface IVideoInputFactory
    {
        public IVideoInput Create(VideoInputKind kind);
    }
}
