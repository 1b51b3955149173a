/*
 * Keeps the email field's focus state in step with both its styling and the view model, resets
 * chip press and drag flags when pointer capture ends, and puts the caret where the presenter says
 * after code-driven text changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalriRia.Services.Email;
using TalriRia.ViewModels;

namespace TalriRia.Views;

/// <summary>
/// Email sheet: the rounded email field box hosting the inline code input.
/// </summary>
public partial class EmailSheetView : UserControl
{
    /// <summary>
    /// Removing the "focused" class drops the rounded box's focus styling; the view model's flag is
    /// cleared by a separate handler.
    /// </summary>
    private void OnFieldLostFocus(object? sender, RoutedEventArgs e)
        => EmailFieldBox.Classes.Set("focused", false);

    private void OnFieldGotFocus(object? sender, GotFocusEventArgs e)
    {
        // Does nothing while no view model is attached.
        if (_vm is not null) _vm.IsCodeFocused = true;
    }

    private void OnFieldLostFocusVm(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null) _vm.IsCodeFocused = false;
    }

    private void OnChipsPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Clearing both flags on lost capture keeps a later pointer move from being treated as an
        // ongoing chip drag.
        _chipsPressed = false;
        _chipsDragging = false;
    }

    /// <summary>Programmatic text change: caret to end.</summary>
    private void EnsureCaretAtEnd()
    {
        // Any exception here is swallowed, leaving the caret where it was.
        try
        {
            EmailField.Focus();
            // The presenter derives the caret index from the current text.
            int caret = EmailSheetPresenter.CaretAfterProgrammaticChange(EmailField.Text);
            EmailField.CaretIndex = caret;
            // Setting start and end to the caret leaves no text selected.
            EmailField.SelectionStart = caret;
            EmailField.SelectionEnd = caret;
        }
        catch { }
    }
}
