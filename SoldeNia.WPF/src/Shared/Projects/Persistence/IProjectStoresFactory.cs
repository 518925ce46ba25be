/*
 * Builds the store bundle for the database file at a path.
 */
using System.Threading.Tasks;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public interface IProjectStoresFactory
{
    Task<IProjectStores> CreateAsync(string databasePath);
}
