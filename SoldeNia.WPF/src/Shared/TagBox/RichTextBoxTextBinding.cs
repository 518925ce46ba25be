/*
 * Keeps a RichTextBox's document and an attached two-way string property, Text, in step with each
 * other. Each known tag token in the text is shown as a templated chip, and each chip is written
 * back as its token. A change to Text rebuilds the document through OnTextChanged and
 * LoadDocumentText, and document edits flow back through the TextChanged handler and
 * GetDocumentText. A per-box IsUpdating flag, shared by both directions, stops each write from
 * echoing back. Copy and cut are replaced so the clipboard gets token text, and a paste is
 * followed by a rebuild that turns pasted tokens into chips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace SoldeNia.WPF.Shared.TagBox;

public static class RichTextBoxTextBinding {
    /// <summary>
    /// Defaults to an empty string; UpdateSourceTrigger.PropertyChanged pushes each document edit
    /// to the bound source at once instead of waiting for focus loss.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text",
            typeof(string),
            typeof(RichTextBoxTextBinding),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnTextChanged,
                null,
                false,
                UpdateSourceTrigger.PropertyChanged)
        );

    /// <summary>
    /// Per-box flag telling EnsureHandlerAttached that the TextChanged, Unloaded and command
    /// handlers are already subscribed, so they are not added twice.
    /// </summary>
    private static readonly DependencyProperty IsHandlerAttachedProperty =
        DependencyProperty.RegisterAttached(
            "IsHandlerAttached",
            typeof(bool),
            typeof(RichTextBoxTextBinding),
            new PropertyMetadata(false)
        );

    /// <summary>
    /// Set while code is writing Text or the document; OnTextChanged, RichTextBox_TextChanged and
    /// RefreshDocument return early while it is set, which breaks the loop of document edit, then
    /// Text update, then reload, then document edit.
    /// </summary>
    private static readonly DependencyProperty IsUpdatingProperty =
        DependencyProperty.RegisterAttached(
            "IsUpdating",
            typeof(bool),
            typeof(RichTextBoxTextBinding),
            new PropertyMetadata(false)
        );

    public static string GetText(RichTextBox richTextBox) {
        return (string) richTextBox.GetValue(TextProperty);
    }

    /// <summary>
    /// Rebuilds the document from the current Text so token substrings become chips; does nothing
    /// if an update is already in progress.
    /// </summary>
    public static void RefreshDocument(RichTextBox richTextBox) {
        if (GetIsUpdating(richTextBox)) {
            return;
        }

        SetIsUpdating(richTextBox, true);
        try {
            LoadDocumentText(richTextBox, GetText(richTextBox));
        }
        finally {
            SetIsUpdating(richTextBox, false);
        }
    }

    public static void SetText(RichTextBox richTextBox, string value) {
        richTextBox.SetValue(TextProperty, value);
    }

    private static void AddInlineContent(RichTextBox richTextBox, Paragraph paragraph, string line) {
        // Null suggestions give an empty list, so the line becomes plain runs. Blank tokens are
        // dropped because an empty token would match at every index without advancing it, and
        // longest-first order makes the longest matching token win.
        var suggestions = TagInsertBehavior.GetSuggestions(richTextBox)
            ?.Where(x => !string.IsNullOrWhiteSpace(x.Token))
            .OrderByDescending(x => x.Token.Length)
            .ToList() ?? new List<TagSuggestion>();

        var index = 0;
        // Greedy scan: at each index take the first, and so longest, token that starts there, or
        // else emit one character. Example: with tokens "{a}" and "{ab}", the line "x{ab}y" gives
        // Run "x", a chip for "{ab}" and Run "y". Matching is ordinal, so case must agree.
        while (index < line.Length) {
            var suggestion = suggestions.FirstOrDefault(
                x => line.AsSpan(index).StartsWith(x.Token.AsSpan(), StringComparison.Ordinal)
            );
            if (suggestion is not null) {
                paragraph.Inlines.Add(CreateTagInline(richTextBox, suggestion));
                index += suggestion.Token.Length;
                continue;
            }

            paragraph.Inlines.Add(new Run(line[index].ToString()));
            index++;
        }
    }

    /// <summary>
    /// Inverse of AddInlineContent: runs give their text, chips give their token, line breaks give
    /// a newline and spans recurse; any other inline adds nothing.
    /// </summary>
    private static void AppendInlineText(System.Text.StringBuilder builder, Inline inline) {
        switch (inline) {
            case Run run:
                builder.Append(run.Text);
                break;
            // Only a container whose child is a ContentControl holding a TagSuggestion counts as a
            // chip, which is the shape CreateTagPresenter builds.
            case InlineUIContainer {
                Child: ContentControl {
                    Content: TagSuggestion suggestion,
                },
            }:
                builder.Append(suggestion.Token);
                break;
            case LineBreak:
                builder.AppendLine();
                break;
            case Span span:
                foreach (var child in span.Inlines) {
                    AppendInlineText(builder, child);
                }

                break;
        }
    }

    private static InlineUIContainer CreateTagInline(RichTextBox richTextBox, TagSuggestion suggestion) {
        return new InlineUIContainer(CreateTagPresenter(richTextBox, suggestion)) {
            BaselineAlignment = BaselineAlignment.Center,
        };
    }

    /// <summary>
    /// The suggestion itself is the content, which lets text extraction read its Token back; the
    /// chip's look comes from the template TagInsertBehavior holds for this box.
    /// </summary>
    private static ContentControl CreateTagPresenter(RichTextBox richTextBox, TagSuggestion suggestion) {
        return new ContentControl {
            Content = suggestion,
            ContentTemplate = TagInsertBehavior.GetSuggestionItemTemplate(richTextBox),
        };
    }

    /// <summary>
    /// Removing and then adding Loaded keeps exactly one Loaded subscription across repeat calls.
    /// Loaded stays subscribed after Unloaded, so a box put back into the tree attaches the other
    /// handlers again.
    /// </summary>
    private static void EnsureHandlerAttached(RichTextBox richTextBox) {
        richTextBox.Loaded -= RichTextBox_Loaded;
        richTextBox.Loaded += RichTextBox_Loaded;

        if (GetIsHandlerAttached(richTextBox)) {
            return;
        }

        CommandManager.AddPreviewExecutedHandler(richTextBox, RichTextBox_PreviewExecuted);
        richTextBox.TextChanged += RichTextBox_TextChanged;
        richTextBox.Unloaded += RichTextBox_Unloaded;
        SetIsHandlerAttached(richTextBox, true);
    }

    /// <summary>
    /// Only top-level Paragraph blocks are read, joined by a newline; other block types are
    /// skipped. An empty document yields an empty string.
    /// </summary>
    private static string GetDocumentText(RichTextBox richTextBox) {
        var builder = new System.Text.StringBuilder();
        var firstParagraph = true;
        foreach (var block in richTextBox.Document.Blocks) {
            if (block is not Paragraph paragraph) {
                continue;
            }

            if (!firstParagraph) {
                builder.AppendLine();
            }

            firstParagraph = false;

            foreach (var inline in paragraph.Inlines) {
                AppendInlineText(builder, inline);
            }
        }

        return builder.ToString();
    }

    private static bool GetIsHandlerAttached(RichTextBox richTextBox) {
        return (bool) richTextBox.GetValue(IsHandlerAttachedProperty);
    }

    private static bool GetIsUpdating(RichTextBox richTextBox) {
        return (bool) richTextBox.GetValue(IsUpdatingProperty);
    }

    /// <summary>
    /// Walks from the selection start to its end by content context, so text is read from a start
    /// in mid-run and chips inside the selection are included as their tokens.
    /// </summary>
    private static string GetSelectedDocumentText(RichTextBox richTextBox) {
        var selection = richTextBox.Selection;
        if (selection.IsEmpty) {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder();
        var pointer = selection.Start;
        while (pointer is not null && pointer.CompareTo(selection.End) < 0) {
            var nextContext = pointer.GetPointerContext(LogicalDirection.Forward);
            switch (nextContext) {
                case TextPointerContext.Text: {
                    var runText = pointer.GetTextInRun(LogicalDirection.Forward);
                    var nextPointer = pointer.GetPositionAtOffset(runText.Length);
                    // Clips a run that crosses the selection end: for run "hello" with the end two
                    // symbols in, the offset of 2 keeps "he".
                    if (nextPointer is not null && nextPointer.CompareTo(selection.End) > 0) {
                        var offset = pointer.GetOffsetToPosition(selection.End);
                        runText = runText.Substring(0, Math.Max(0, offset));
                    }

                    builder.Append(runText);
                    pointer = nextPointer;
                    break;
                }
                case TextPointerContext.EmbeddedElement: {
                    if (pointer.GetAdjacentElement(LogicalDirection.Forward) is ContentControl {
                        Content: TagSuggestion suggestion,
                    }) {
                        builder.Append(suggestion.Token);
                    }

                    pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                    break;
                }
                // Element starts and ends, including paragraph and line-break boundaries, add
                // nothing to the copied text.
                default:
                    pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                    break;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Runs the same longest-first token scan as AddInlineContent, but inserts into the live
    /// document at a pointer and returns the position after the last inserted item so the caller
    /// can continue from there.
    /// </summary>
    private static TextPointer InsertInlineContentAtPointer(
        RichTextBox richTextBox,
        TextPointer insertionPointer,
        string text
    ) {
        var suggestions = TagInsertBehavior.GetSuggestions(richTextBox)
            ?.Where(x => !string.IsNullOrWhiteSpace(x.Token))
            .OrderByDescending(x => x.Token.Length)
            .ToList() ?? new List<TagSuggestion>();

        var index = 0;
        while (index < text.Length) {
            var suggestion = suggestions.FirstOrDefault(
                x => text.AsSpan(index).StartsWith(x.Token.AsSpan(), StringComparison.Ordinal)
            );
            if (suggestion is not null) {
                // Constructing the container with a position inserts it there; the pointer then
                // moves past it to ElementEnd.
                var inlineContainer = new InlineUIContainer(
                    CreateTagPresenter(richTextBox, suggestion),
                    insertionPointer
                ) {
                    BaselineAlignment = BaselineAlignment.Center,
                };

                insertionPointer = inlineContainer.ElementEnd;
                index += suggestion.Token.Length;
                continue;
            }

            // Plain characters are inserted one at a time; if the pointer cannot advance by one,
            // it is kept as is.
            insertionPointer.InsertTextInRun(text[index].ToString());
            insertionPointer = insertionPointer.GetPositionAtOffset(1, LogicalDirection.Forward) ??
                insertionPointer;
            index++;
        }

        return insertionPointer;
    }

    private static void LoadDocumentText(RichTextBox richTextBox, string text) {
        // Cleared first, so a null text leaves an empty document.
        richTextBox.Document.Blocks.Clear();
        if (text is null) {
            return;
        }

        // CRLF and lone CR both become LF, and each line becomes a zero-margin paragraph. Example:
        // "a\r\nb" gives paragraphs "a" and "b"; an empty string gives one empty paragraph, and a
        // trailing newline adds an empty last paragraph.
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n');
        foreach (var line in lines) {
            var paragraph = new Paragraph { Margin = new Thickness(0), };
            AddInlineContent(richTextBox, paragraph, line);
            richTextBox.Document.Blocks.Add(paragraph);
        }
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is not RichTextBox richTextBox) {
            return;
        }

        // Handlers are attached lazily here, so a box whose Text never changes from its default
        // gets none.
        EnsureHandlerAttached(richTextBox);
        Trace(richTextBox, $"OnTextChanged old='{e.OldValue}' new='{e.NewValue}' isUpdating={GetIsUpdating(richTextBox)}");
        // When the flag is set, the change came from the document through RichTextBox_TextChanged,
        // so reloading would repeat work already done.
        if (GetIsUpdating(richTextBox)) {
            return;
        }

        var text = e.NewValue as string ?? string.Empty;
        var currentDocumentText = GetDocumentText(richTextBox);
        Trace(richTextBox, $"Current document text='{currentDocumentText}'");
        // Exact string comparison; a matching value skips rebuilding a document that already shows
        // this text.
        if (currentDocumentText == text) {
            Trace(richTextBox, "OnTextChanged ignored because document text already matches");
            return;
        }

        SetIsUpdating(richTextBox, true);
        try {
            Trace(richTextBox, "Loading document text");
            LoadDocumentText(richTextBox, text);
        }
        finally {
            SetIsUpdating(richTextBox, false);
            Trace(richTextBox, "Finished loading document text");
        }
    }

    /// <summary>
    /// Deletes any selection, then inserts each line of the text at the caret. Lines are separated
    /// by line breaks inside the current paragraph rather than by new paragraphs, and the caret is
    /// left after the inserted content.
    /// </summary>
    private static void PasteDocumentText(RichTextBox richTextBox, string text) {
        if (!richTextBox.Selection.IsEmpty) {
            richTextBox.Selection.Text = string.Empty;
        }

        var insertionPointer = richTextBox.CaretPosition;
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n');
        for (var i = 0; i < lines.Length; i++) {
            insertionPointer = InsertInlineContentAtPointer(richTextBox, insertionPointer, lines[i]);
            if (i < lines.Length - 1) {
                insertionPointer.InsertLineBreak();
                insertionPointer = insertionPointer.GetNextInsertionPosition(LogicalDirection.Forward) ??
                    insertionPointer;
            }
        }

        richTextBox.CaretPosition = insertionPointer;
    }

    private static void RichTextBox_Loaded(object sender, RoutedEventArgs e) {
        if (sender is not RichTextBox richTextBox) {
            return;
        }

        EnsureHandlerAttached(richTextBox);
    }

    private static void RichTextBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e) {
        if (sender is not RichTextBox richTextBox) {
            return;
        }

        // Copy and cut put the selection's token text on the clipboard and mark the command
        // handled; if that text is empty, the default command runs instead.
        if (e.Command == ApplicationCommands.Copy) {
            var copyText = GetSelectedDocumentText(richTextBox);
            if (!string.IsNullOrEmpty(copyText)) {
                Clipboard.SetText(copyText);
                e.Handled = true;
            }

            return;
        }

        if (e.Command == ApplicationCommands.Cut) {
            var cutText = GetSelectedDocumentText(richTextBox);
            if (!string.IsNullOrEmpty(cutText)) {
                Clipboard.SetText(cutText);
                // Clearing the selection raises TextChanged, which writes the shortened text to
                // Text.
                richTextBox.Selection.Text = string.Empty;
                e.Handled = true;
            }

            return;
        }

        if (e.Command == ApplicationCommands.Paste) {
            // Paste is left to the default handler, and the queued callback runs after it. It
            // first syncs Text from the pasted document, so OnTextChanged sees a match and
            // returns, then rebuilds the document so pasted token strings turn into chips.
            richTextBox.Dispatcher.BeginInvoke(() => {
                SetText(richTextBox, GetDocumentText(richTextBox));
                RefreshDocument(richTextBox);
            });
            return;
        }
    }

    /// <summary>
    /// Pushes every document edit to Text, guarded so the resulting OnTextChanged does not reload
    /// the document.
    /// </summary>
    private static void RichTextBox_TextChanged(object sender, TextChangedEventArgs e) {
        if (sender is not RichTextBox richTextBox) {
            return;
        }

        if (GetIsUpdating(richTextBox)) {
            return;
        }

        try {
            SetIsUpdating(richTextBox, true);
            SetText(richTextBox, GetDocumentText(richTextBox));
        }
        finally {
            SetIsUpdating(richTextBox, false);
        }
    }

    /// <summary>
    /// Undoes what EnsureHandlerAttached added, except Loaded, and clears the flag so the next
    /// Loaded attaches the handlers again.
    /// </summary>
    private static void RichTextBox_Unloaded(object sender, RoutedEventArgs e) {
        if (sender is not RichTextBox richTextBox) {
            return;
        }

        CommandManager.RemovePreviewExecutedHandler(richTextBox, RichTextBox_PreviewExecuted);
        richTextBox.TextChanged -= RichTextBox_TextChanged;
        richTextBox.Unloaded -= RichTextBox_Unloaded;
        SetIsHandlerAttached(richTextBox, false);
    }

    private static void SetIsHandlerAttached(RichTextBox richTextBox, bool value) {
        richTextBox.SetValue(IsHandlerAttachedProperty, value);
    }

    private static void SetIsUpdating(RichTextBox richTextBox, bool value) {
        richTextBox.SetValue(IsUpdatingProperty, value);
    }

    private static void Trace(RichTextBox richTextBox, string message) {
        var key = string.IsNullOrWhiteSpace(richTextBox.Name)
            ? richTextBox.GetHashCode().ToString()
            : richTextBox.Name;
    }
}
