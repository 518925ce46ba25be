/*
 * Converts between live communicator objects and a flat settings record for storage. FromDto picks
 * a concrete communicator from the record's Type string and copies the fields that kind uses.
 * ToDto does the reverse by matching the object's runtime type and writing the same Type string.
 * Fields a kind does not use keep their defaults, so a record carries only what its kind needs.
 */
using System;
using System.Net;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// One record shape serves all kinds. Network kinds use IP and NetworkPort, the serial kind
    /// uses SerialPort, BaudRate, the line flags, Terminator and the three timeouts, and all kinds
    /// use Name, Prepend and Append.
    /// </summary>
    public sealed class CommunicatorDto
    {
        /// <summary>
        /// Strings start empty rather than null, and both conversions replace null with empty
        /// again.
        /// </summary>
        public string Append { get; set; } = string.Empty;
        public int BaudRate { get; set; }
        /// <summary>
        /// Read only for the serial kind; it stays zero for the others.
        /// </summary>
        public TimeSpan DataTimeout { get; set; }
        public bool DTREnable { get; set; }
        public string IP { get; set; } = string.Empty;
        public TimeSpan MasterTimeout { get; set; }
        public int NetworkPort { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Prepend { get; set; } = string.Empty;
        public bool RTSEnable { get; set; }
        public string SerialPort { get; set; } = string.Empty;
        public TimeSpan SleepAfterSend { get; set; }
        public string Terminator { get; set; } = string.Empty;
        /// <summary>
        /// Must hold one of the exact names matched in CommunicatorDtoFactory, such as
        /// "NamedTCPCommunicator".
        /// </summary>
        public string Type { get; set; } = string.Empty;
        public bool WaitForNewLine { get; set; }
    }

    public static class CommunicatorDtoFactory
    {
        /// <summary>
        /// Throws ArgumentNullException for a null record and NotSupportedException for an unknown
        /// Type.
        /// </summary>
        public static ISenderReceiver<CommunicationData> FromDto(CommunicatorDto dto)
        {
            ArgumentNullException.ThrowIfNull(dto);

            // Type is matched as an exact, case-sensitive string. The TCP kind also gets an
            // Address built by parsing IP; text that does not parse, such as an empty string,
            // gives IPAddress.None with the same port. The UDP and TCP kinds take both IP and
            // NetworkPort, while the two broadcast kinds take only NetworkPort.
            return dto.Type switch
            {
                "NamedUDPCommunicator" => new NamedUDPCommunicator
                {
                    Name = dto.Name ?? string.Empty,
                    IP = dto.IP ?? string.Empty,
                    Port = dto.NetworkPort,
                    Prepend = dto.Prepend ?? string.Empty,
                    Append = dto.Append ?? string.Empty
                },
                "NamedTCPCommunicator" => new NamedTCPCommunicator
                {
                    Name = dto.Name ?? string.Empty,
                    IP = dto.IP ?? string.Empty,
                    Port = dto.NetworkPort,
                    Prepend = dto.Prepend ?? string.Empty,
                    Append = dto.Append ?? string.Empty,
                    Address = new EthernetAddress(IPAddress.TryParse(dto.IP ?? string.Empty, out var ip) ? ip : IPAddress.None, dto.NetworkPort, string.Empty)
                },
                "NamedSerialCommunicator" => new NamedSerialCommunicator
                {
                    Name = dto.Name ?? string.Empty,
                    Port = dto.SerialPort ?? string.Empty,
                    BaudRate = dto.BaudRate,
                    Prepend = dto.Prepend ?? string.Empty,
                    Append = dto.Append ?? string.Empty,
                    DTREnable = dto.DTREnable,
                    RTSEnable = dto.RTSEnable,
                    Terminator = dto.Terminator ?? string.Empty,
                    WaitForNewLine = dto.WaitForNewLine,
                    MasterTimeout = dto.MasterTimeout,
                    DataTimeout = dto.DataTimeout,
                    SleepAfterSend = dto.SleepAfterSend
                },
                "NamedUDPBroadcastListener" => new NamedUDPBroadcastListener
                {
                    Name = dto.Name ?? string.Empty,
                    Port = dto.NetworkPort,
                    Prepend = dto.Prepend ?? string.Empty,
                    Append = dto.Append ?? string.Empty
                },
                "NamedObservableUDPBroadcaster" => new NamedObservableUDPBroadcaster
                {
                    Name = dto.Name ?? string.Empty,
                    Port = dto.NetworkPort,
                    Prepend = dto.Prepend ?? string.Empty,
                    Append = dto.Append ?? string.Empty
                },
                _ => throw new NotSupportedException($"Unsupported communicator DTO type: {dto.Type}")
            };
        }

        /// <summary>
        /// Throws ArgumentNullException for null and NotSupportedException for any type without an
        /// arm.
        /// </summary>
        public static CommunicatorDto ToDto(ISenderReceiver<CommunicationData> communicator)
        {
            ArgumentNullException.ThrowIfNull(communicator);

            // Arms are tried top to bottom, so an object matching more than one type takes the
            // first. The TCP Address is not written; FromDto rebuilds it from IP, so an IP that
            // does not parse comes back as IPAddress.None. The Type strings here must equal those
            // in FromDto for a record to read back.
            return communicator switch
            {
                NamedUDPCommunicator named => new CommunicatorDto
                {
                    Type = "NamedUDPCommunicator",
                    Name = named.Name ?? string.Empty,
                    IP = named.IP ?? string.Empty,
                    NetworkPort = named.Port,
                    Prepend = named.Prepend ?? string.Empty,
                    Append = named.Append ?? string.Empty
                },
                NamedTCPCommunicator named => new CommunicatorDto
                {
                    Type = "NamedTCPCommunicator",
                    Name = named.Name ?? string.Empty,
                    IP = named.IP ?? string.Empty,
                    NetworkPort = named.Port,
                    Prepend = named.Prepend ?? string.Empty,
                    Append = named.Append ?? string.Empty
                },
                NamedSerialCommunicator named => new CommunicatorDto
                {
                    Type = "NamedSerialCommunicator",
                    Name = named.Name ?? string.Empty,
                    SerialPort = named.Port ?? string.Empty,
                    BaudRate = named.BaudRate,
                    Prepend = named.Prepend ?? string.Empty,
                    Append = named.Append ?? string.Empty,
                    DTREnable = named.DTREnable,
                    RTSEnable = named.RTSEnable,
                    Terminator = named.Terminator ?? string.Empty,
                    WaitForNewLine = named.WaitForNewLine,
                    MasterTimeout = named.MasterTimeout,
                    DataTimeout = named.DataTimeout,
                    SleepAfterSend = named.SleepAfterSend
                },
                NamedUDPBroadcastListener named => new CommunicatorDto
                {
                    Type = "NamedUDPBroadcastListener",
                    Name = named.Name ?? string.Empty,
                    NetworkPort = named.Port,
                    Prepend = named.Prepend ?? string.Empty,
                    Append = named.Append ?? string.Empty
                },
                NamedObservableUDPBroadcaster named => new CommunicatorDto
                {
                    Type = "NamedObservableUDPBroadcaster",
                    Name = named.Name ?? string.Empty,
                    NetworkPort = named.Port,
                    Prepend = named.Prepend ?? string.Empty,
                    Append = named.Append ?? string.Empty
                },
                _ => throw new NotSupportedException($"Unsupported communicator type: {communicator.GetType().FullName}")
            };
        }
    }
}
