/*
 * Copies name, IP, port, prefix and suffix between a named UDP communicator and its transfer
 * object in both directions, turning each null string into an empty one so neither side carries
 * nulls.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public static class NamedUDPCommunicatorMapper {
    public static NamedUDPCommunicator FromDto(NamedUDPCommunicatorDto dto) {
        // A null argument throws instead of producing an empty object.
        ArgumentNullException.ThrowIfNull(dto);

        // Type is not read here; any communicator built this way is a NamedUDPCommunicator.
        return new NamedUDPCommunicator {
            Name = dto.Name ?? string.Empty,
            IP = dto.IP ?? string.Empty,
            Port = dto.Port,
            Prepend = dto.Prepend ?? string.Empty,
            Append = dto.Append ?? string.Empty
        };
    }

    public static NamedUDPCommunicatorDto ToDto(NamedUDPCommunicator communicator) {
        ArgumentNullException.ThrowIfNull(communicator);

        return new NamedUDPCommunicatorDto {
            Name = communicator.Name ?? string.Empty,
            IP = communicator.IP ?? string.Empty,
            Port = communicator.Port,
            Prepend = communicator.Prepend ?? string.Empty,
            Append = communicator.Append ?? string.Empty
        };
    }
}
