/*
 * Attached properties that turn a RichTextBox into a tag editor. When the user types TriggerText,
 * a popup list of the non-hidden Suggestions opens below the caret. Choosing an entry deletes the
 * trigger character and puts an inline control showing that suggestion in its place. Each box
 * keeps its own popup, list box and trigger position in a private attached state object, created
 * the first time the trigger is typed. Keys are handled both in the box and in the list box,
 * because focus moves to the list once it opens.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace SoldeNia.WPF.Shared.TagBox;

public static class TagInsertBehavior
{
    /// <summary>
    /// Setting this true hooks the box's preview text and key handlers, and setting it false
    /// unhooks them; nothing else happens until the trigger is typed.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(TagInsertBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static readonly DependencyProperty SuggestionItemContainerStyleProperty =
        DependencyProperty.RegisterAttached(
            "SuggestionItemContainerStyle",
            typeof(Style),
            typeof(TagInsertBehavior),
            new PropertyMetadata(null));

    public static readonly DependencyProperty SuggestionItemTemplateProperty =
        DependencyProperty.RegisterAttached(
            "SuggestionItemTemplate",
            typeof(DataTemplate),
            typeof(TagInsertBehavior),
            new PropertyMetadata(null));

    public static readonly DependencyProperty SuggestionListBoxStyleProperty =
        DependencyProperty.RegisterAttached(
            "SuggestionListBoxStyle",
            typeof(Style),
            typeof(TagInsertBehavior),
            new PropertyMetadata(null));

    /// <summary>
    /// A change is passed on to RichTextBoxTextBinding.RefreshDocument, so the document is rebuilt
    /// against the new suggestion set.
    /// </summary>
    public static readonly DependencyProperty SuggestionsProperty =
        DependencyProperty.RegisterAttached(
            "Suggestions",
            typeof(IEnumerable<TagSuggestion>),
            typeof(TagInsertBehavior),
            new PropertyMetadata(null, Suggestions_Changed));

    /// <summary>
    /// Compared with the whole text of each input event, so a match needs the event to carry
    /// exactly this string.
    /// </summary>
    public static readonly DependencyProperty TriggerTextProperty =
        DependencyProperty.RegisterAttached(
            "TriggerText",
            typeof(string),
            typeof(TagInsertBehavior),
            new PropertyMetadata("$"));

    /// <summary>
    /// Holds the per-box TagInsertState; it is private, so only this class creates or reads it.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(TagInsertState),
            typeof(TagInsertBehavior),
            new PropertyMetadata(null));

    public static bool GetIsEnabled(RichTextBox richTextBox)
    {
        return (bool)richTextBox.GetValue(IsEnabledProperty);
    }

    public static Style GetSuggestionItemContainerStyle(RichTextBox richTextBox)
    {
        return (Style)richTextBox.GetValue(SuggestionItemContainerStyleProperty);
    }

    public static DataTemplate GetSuggestionItemTemplate(RichTextBox richTextBox)
    {
        return (DataTemplate)richTextBox.GetValue(SuggestionItemTemplateProperty);
    }

    public static Style GetSuggestionListBoxStyle(RichTextBox richTextBox)
    {
        return (Style)richTextBox.GetValue(SuggestionListBoxStyleProperty);
    }

    public static IEnumerable<TagSuggestion> GetSuggestions(RichTextBox richTextBox)
    {
        return (IEnumerable<TagSuggestion>)richTextBox.GetValue(SuggestionsProperty);
    }

    public static string GetTriggerText(RichTextBox richTextBox)
    {
        return (string)richTextBox.GetValue(TriggerTextProperty);
    }

    public static void SetIsEnabled(RichTextBox richTextBox, bool value)
    {
        richTextBox.SetValue(IsEnabledProperty, value);
    }

    public static void SetSuggestionItemContainerStyle(RichTextBox richTextBox, Style value)
    {
        richTextBox.SetValue(SuggestionItemContainerStyleProperty, value);
    }

    public static void SetSuggestionItemTemplate(RichTextBox richTextBox, DataTemplate value)
    {
        richTextBox.SetValue(SuggestionItemTemplateProperty, value);
    }

    public static void SetSuggestionListBoxStyle(RichTextBox richTextBox, Style value)
    {
        richTextBox.SetValue(SuggestionListBoxStyleProperty, value);
    }

    public static void SetSuggestions(RichTextBox richTextBox, IEnumerable<TagSuggestion> value)
    {
        richTextBox.SetValue(SuggestionsProperty, value);
    }

    public static void SetTriggerText(RichTextBox richTextBox, string value)
    {
        richTextBox.SetValue(TriggerTextProperty, value);
    }

    /// <summary>
    /// Clearing TriggerPointer makes a later insertion without a new trigger fall back to the caret
    /// position.
    /// </summary>
    private static void ClosePopup(TagInsertState state)
    {
        if (state.Popup is not null)
        {
            state.Popup.IsOpen = false;
        }

        state.TriggerPointer = null;
    }

    /// <summary>
    /// The popup is built only once per box. The three style and template properties are read at
    /// that moment, so changing them afterwards does not restyle an existing popup.
    /// </summary>
    private static void EnsurePopup(RichTextBox richTextBox, TagInsertState state)
    {
        if (state.Popup is not null) return;

        var suggestionListBox = new ListBox
        {
            Width = 220,
            MaxHeight = 320,
            Style = GetSuggestionListBoxStyle(richTextBox),
            ItemContainerStyle = GetSuggestionItemContainerStyle(richTextBox),
            ItemTemplate = GetSuggestionItemTemplate(richTextBox)
        };

        ScrollViewer.SetVerticalScrollBarVisibility(suggestionListBox, ScrollBarVisibility.Auto);

        // The click may land on a text block inside the item template, so the visual parents are
        // walked up to the enclosing ListBoxItem. A click outside any item finds null and does
        // nothing.
        suggestionListBox.PreviewMouseLeftButtonUp += (_, e) =>
        {
            var source = e.OriginalSource as DependencyObject;
            while (source is not null && source is not ListBoxItem)
                source = VisualTreeHelper.GetParent(source);

            if (source is ListBoxItem item)
            {
                item.IsSelected = true;
                InsertSelectedSuggestion(richTextBox, state);
                e.Handled = true;
            }
        };

        // These handlers cover key presses while the list box has focus, which OpenPopupAtCaret
        // gives it.
        suggestionListBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Down)
            {
                MoveSelection(state, 1);
                e.Handled = true;
                return;
            }

            if (e.Key is Key.Up)
            {
                MoveSelection(state, -1);
                e.Handled = true;
                return;
            }

            if (e.Key is Key.Enter && suggestionListBox.SelectedItem is TagSuggestion)
            {
                InsertSelectedSuggestion(richTextBox, state);
                e.Handled = true;
                return;
            }

            // Escape closes the list and returns focus to the editor, without inserting anything.
            if (e.Key is Key.Escape)
            {
                ClosePopup(state);
                richTextBox.Focus();
                e.Handled = true;
            }
        };

        // With Placement Relative, the offsets set in OpenPopupAtCaret are measured from the box's
        // top-left corner. StaysOpen false lets a click elsewhere close the popup.
        state.Popup = new Popup
        {
            PlacementTarget = richTextBox,
            Placement = PlacementMode.Relative,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = suggestionListBox
        };

        state.SuggestionListBox = suggestionListBox;
    }

    private static TagInsertState GetOrCreateState(RichTextBox richTextBox)
    {
        var state = richTextBox.GetValue(StateProperty) as TagInsertState;
        if (state is not null)
        {
            return state;
        }

        state = new TagInsertState();
        richTextBox.SetValue(StateProperty, state);
        return state;
    }

    /// <summary>
    /// The trigger character is searched for from the recorded trigger position, or from the caret.
    /// It is deleted, and the chip goes where it stood. If no trigger character is found, the chip
    /// is inserted at the caret instead.
    /// </summary>
    private static void InsertSelectedSuggestion(RichTextBox richTextBox, TagInsertState state)
    {
        var suggestion = state.SuggestionListBox?.SelectedItem as TagSuggestion;
        if (suggestion is null)
        {
            return;
        }

        var insertionPointer = RemoveTriggerCharacter(state.TriggerPointer ??
                               richTextBox.CaretPosition, GetTriggerText(richTextBox)) ?? 
                               richTextBox.CaretPosition;

        // The chip reuses the list's item template, so an inserted tag looks like its entry in the
        // popup.
        var container = new InlineUIContainer(new ContentControl
        {
            Content = suggestion,
            ContentTemplate = GetSuggestionItemTemplate(richTextBox)
        }, insertionPointer)
        {
            BaselineAlignment = BaselineAlignment.Center
        };

        // Moving the caret past the chip lets typing continue after the tag rather than before it.
        richTextBox.CaretPosition = container.ElementEnd;

        ClosePopup(state);
        richTextBox.Focus();
    }

    /// <summary>
    /// Selection wraps around the ends. With three items, index 2 plus 1 becomes 0, and index 0
    /// minus 1 becomes 2. With no selection (-1), plus 1 gives 0.
    /// </summary>
    private static void MoveSelection(TagInsertState state, int direction)
    {
        var listBox = state.SuggestionListBox;
        if (listBox is null || listBox.Items.Count == 0)
        {
            return;
        }

        var newIndex = listBox.SelectedIndex + direction;
        if (newIndex >= listBox.Items.Count)
        {
            newIndex = 0;
        }

        if (newIndex < 0)
        {
            newIndex = listBox.Items.Count - 1;
        }

        listBox.SelectedIndex = newIndex;
        listBox.ScrollIntoView(listBox.SelectedItem);
    }

    private static void OnIsEnabledChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not RichTextBox richTextBox)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            richTextBox.PreviewTextInput += RichTextBox_PreviewTextInput;
            richTextBox.PreviewKeyDown += RichTextBox_PreviewKeyDown;
        }
        else
        {
            richTextBox.PreviewTextInput -= RichTextBox_PreviewTextInput;
            richTextBox.PreviewKeyDown -= RichTextBox_PreviewKeyDown;
        }
    }

    /// <summary>
    /// UpdateLayout runs first so the caret rectangle matches the text just typed. At the end of a
    /// run the forward rectangle can be empty, so the backward one is used instead. The popup then
    /// opens 4 pixels below the caret, and keyboard focus moves to the list.
    /// </summary>
    private static void OpenPopupAtCaret(RichTextBox richTextBox, TagInsertState state)
    {
        if (state.Popup is null)
        {
            return;
        }

        richTextBox.UpdateLayout();

        var caretRect = richTextBox.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
        if (caretRect.IsEmpty)
        {
            caretRect = richTextBox.CaretPosition.GetCharacterRect(LogicalDirection.Backward);
        }

        state.Popup.HorizontalOffset = caretRect.Left;
        state.Popup.VerticalOffset = caretRect.Bottom + 4;
        state.Popup.IsOpen = true;

        state.SuggestionListBox?.Focus();
        Keyboard.Focus(state.SuggestionListBox);
    }

    /// <summary>
    /// Walks forward at most five one-symbol steps from the trigger position, stopping at the end
    /// of the document. Element boundaries count as symbols, so a few formatting edges between the
    /// pointer and the character are tolerated. The first one-symbol range whose text equals
    /// triggerText is deleted, and its start is returned; otherwise the result is null.
    /// </summary>
    private static TextPointer? RemoveTriggerCharacter(TextPointer triggerPointer, string triggerText)
    {
        var position = triggerPointer;

        for (var i = 0; i < 5 && position is not null; i++)
        {
            var next = position.GetPositionAtOffset(1, LogicalDirection.Forward);
            if (next is null)
                break;

            var range = new TextRange(position, next);
            if (range.Text == triggerText)
            {
                var start = range.Start;
                range.Text = string.Empty;
                return start;
            }

            position = next;
        }

        return null;
    }

    /// <summary>
    /// Acts only while the popup is open. It lets arrow keys, Escape and Enter drive the list when
    /// focus has stayed in the editor.
    /// </summary>
    private static void RichTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not RichTextBox richTextBox)
        {
            return;
        }

        var state = GetOrCreateState(richTextBox);

        if (state.Popup?.IsOpen != true)
        {
            return;
        }

        if (e.Key is Key.Down)
        {
            MoveSelection(state, 1);
            e.Handled = true;
            return;
        }

        if (e.Key is Key.Up)
        {
            MoveSelection(state, -1);
            e.Handled = true;
            return;
        }

        if (e.Key is Key.Escape)
        {
            ClosePopup(state);
            e.Handled = true;
        }

        if (e.Key is Key.Enter )
        {
            if (state.SuggestionListBox?.SelectedItem is TagSuggestion)
            {
                InsertSelectedSuggestion(richTextBox, state);
                e.Handled = true;
                return;
            }
        }
    }

    /// <summary>
    /// Preview input runs before the character enters the document. For that reason the trigger
    /// position is read in a later dispatcher turn, after insertion, when the trigger sits one
    /// symbol before the caret.
    /// </summary>
    private static  void RichTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not RichTextBox richTextBox)
        {
            return;
        }

        var triggerText = GetTriggerText(richTextBox);
        if (e.Text != triggerText)
        {
            return;
        }

        var state = GetOrCreateState(richTextBox);
        EnsurePopup(richTextBox, state);

        // Hidden suggestions are left out. Preselecting the first entry lets Enter insert it at
        // once. When Suggestions is null, the source is null and the list is empty.
        state.SuggestionListBox!.ItemsSource = GetSuggestions(richTextBox)?.Where(x => x.Hide == false);
        state.SuggestionListBox!.SelectedIndex = 0;

        richTextBox.Dispatcher.BeginInvoke(() =>
        {
            state.TriggerPointer = richTextBox.CaretPosition.GetPositionAtOffset(-1);
            OpenPopupAtCaret(richTextBox, state);
        });
    }

    private static void Suggestions_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RichTextBox richTextBox)
        {
            RichTextBoxTextBinding.RefreshDocument(richTextBox);
        }
    }

    /// <summary>
    /// Lives for as long as the box; Popup and SuggestionListBox are set together by EnsurePopup.
    /// </summary>
    private sealed class TagInsertState
    {
        public Popup? Popup { get; set; }
        public ListBox? SuggestionListBox { get; set; }
        public TextPointer? TriggerPointer { get; set; }
    }
}
