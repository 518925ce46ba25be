/*
 * An identified setting that applies values from a clone asynchronously.
 */
using SoldeNia.WPF.Shared.Unsorted;

namespace SoldeNia.WPF.Shared.Abstractions
{
    public interface ISetting : IId
    {
        Task ApplySettingsAsync(object clone);
    }
}
