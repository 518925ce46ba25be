/*
 * Database row for one stored image: channel, UTC creation time, identifier and file path.
 */
namespace SoldeNia.WPF.Shared.Projects.Persistence;

public sealed class ImageInfoEntity
{
    public int ChannelNumber { get; set; }
    public DateTime CreatedUtc { get; set; }
    public long Id { get; set; }
    public required string Path { get; set; }
}
