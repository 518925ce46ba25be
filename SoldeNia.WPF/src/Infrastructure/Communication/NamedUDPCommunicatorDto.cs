/*
 * Flat, serializable form of a named UDP communicator's settings; its strings default to empty and
 * Type records the class name.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public sealed class NamedUDPCommunicatorDto {
    public string Type { get; set; } = nameof(NamedUDPCommunicator);
    public string Name { get; set; } = string.Empty;
    public string IP { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Prepend { get; set; } = string.Empty;
    public string Append { get; set; } = string.Empty;
}
