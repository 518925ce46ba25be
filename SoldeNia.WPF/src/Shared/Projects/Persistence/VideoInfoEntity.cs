/*
 * Database row for one recorded video of a project.
 */
namespace SoldeNia.WPF.Shared.Projects.Persistence;

public sealed class VideoInfoEntity
{
    public int ChannelNumber { get; set; }
    public DateTime CreatedUtc { get; set; }
    public long DurationTicks { get; set; }
    public long Id { get; set; }
    public required string Path { get; set; }
    public Guid SessionId { get; set; }
}
