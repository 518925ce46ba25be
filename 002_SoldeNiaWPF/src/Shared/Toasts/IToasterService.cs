namespace SoldeNia.WPF.Shared.Toasts;
public interface IToasterService
{
    void ShowError(string message);
    void ShowInformation(string message);
    void ShowWarning(string message);
}
