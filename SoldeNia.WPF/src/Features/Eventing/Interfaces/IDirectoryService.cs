/*
 * Asynchronous directory operations: create a folder, list its subfolders and list the available
 * drives.
 */
namespace SoldeNia.WPF.Features.Eventing.Interfaces;

public interface IDirectoryService
{
    Task CreateDirectoryAsync(string directory);
    Task<IEnumerable<string>> GetDirectoriesAsync(string directory);
    Task<IEnumerable<string>> GetAllDrives();
}
