/*
 * Shows error, information and warning messages, and awaitable error or completion toasts set up
 * by a title and message or by a callback that fills a Toast.
 */
namespace SoldeNia.WPF.Shared.Toasts;
public interface IToasterService
{
    void ShowError(string message);
    void ShowInformation(string message);
    void ShowWarning(string message);

    Task ErrorAsync(string title, string message, CancellationToken ct = default);
    Task ErrorAsync(Action<Toast> configure, CancellationToken ct = default);
    Task CompleteAsync(Action<Toast> configure, CancellationToken ct = default);
}

/// <summary>
/// What a toast shows: a title and, below it, optional content.
/// </summary>
public sealed class Toast
{
    public string Title { get; set; } = string.Empty;
    public string? Content { get; set; }

    /// <summary>
    /// With null or empty Content the text is just the title, with no trailing newline.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Content) ? Title : Title + Environment.NewLine + Content;
}
