/*
 * Application-specific button sets, used by the IDialogService overloads.
 */
namespace SoldeNia.WPF.Shared.Dialogs;

public enum SoldeNiaMessageBoxButtons
{
    Ok,
    OkCancel,
    YesNoLater,
    YesNoCancel,
    YesNo,
    YesNoDontShowAgain
}
