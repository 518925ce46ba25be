/*
 * Message box service that also receives notifications. Show and ShowDialog accept either the
 * standard WPF button sets or the application's own button sets, use SoldeNia as the default title,
 * and return a MessageBoxResult. ShowTextInputDialog returns the entered text through its out
 * parameter.
 */
using System.Windows;
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Shared.Dialogs;

public interface IDialogService : INotifiable
{
    MessageBoxResult Show(string message, string title = "SoldeNia", MessageBoxButton buttons = MessageBoxButton.OK);
    MessageBoxResult Show(string message, string title, SoldeNiaMessageBoxButtons buttons);
    MessageBoxResult ShowDialog(string message, string title = "SoldeNia", MessageBoxButton buttons = MessageBoxButton.OK);
    MessageBoxResult ShowDialog(string message, string title, SoldeNiaMessageBoxButtons buttons);
    MessageBoxResult ShowTextInputDialog(out string message, string title = "SoldeNia", MessageBoxButton buttons = MessageBoxButton.OK);
}

/// <summary>
/// Adds a typed Information value to the dialog service.
/// </summary>
public interface IDialogService<T> : IDialogService, INotifiable
{
    T Information { get; }
}
