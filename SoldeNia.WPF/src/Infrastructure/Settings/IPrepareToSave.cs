/*
 * Called before saving so that implementers can prepare their state.
 */
namespace SoldeNia.WPF.Infrastructure.Settings;

public interface IPrepareToSave
{
    void PrepareToSave();
}
