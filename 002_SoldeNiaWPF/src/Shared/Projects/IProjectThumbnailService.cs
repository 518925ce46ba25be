using System.Threading;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Shared.Projects;

public interface IProjectThumbnailService
{
    Task<string> GetOrCreateThumbnailAsync(IProject project, CancellationToken ct = default);
}
