/*
 * Immutable records describe a capture input: a named line with its list of formats, and the
 * settings for one input source, where only the type and source are required and the other
 * settings default to empty strings and the default transport.
 */
using System;
using System.Collections.Generic;

namespace SoldeNia.WPF.Features.VideoInputs.MediaLooks
{
    /// <summary>
    /// Record equality compares Formats by reference, so two lines whose lists hold the same
    /// formats but are separate instances are unequal.
    /// </summary>
    public sealed record CaptureLineConfiguration(string Name, IReadOnlyList<string> Formats);

    public sealed record MediaLooksInputConfiguration
    {
        /// <summary>
        /// Omitted optional arguments read back as empty strings rather than null.
        /// </summary>
        public MediaLooksInputConfiguration(
            MediaLooksInputType type,
            string source,
            string lineInput = "",
            string videoFormat = "",
            string username = "",
            string password = "",
            RtspTransport transport = RtspTransport.Default)
        {
            Type = type;
            Source = source;
            LineInput = lineInput;
            VideoFormat = videoFormat;
            Username = username;
            Password = password;
            Transport = transport;
        }

        /// <summary>
        /// The properties are get-only, so values are fixed at construction, and record equality
        /// compares all seven, credentials included.
        /// </summary>
        public string LineInput { get; }

        public string Source { get; }

        public MediaLooksInputType Type { get; }

        public string VideoFormat { get; }

        public string Username { get; }

        public string Password { get; }

        public RtspTransport Transport { get; }
    }
}
