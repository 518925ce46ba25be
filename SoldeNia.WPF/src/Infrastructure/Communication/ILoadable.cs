/*
 * Implementers persist their own settings when SaveSettings is called.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public interface ILoadable
{
    void SaveSettings();
}
