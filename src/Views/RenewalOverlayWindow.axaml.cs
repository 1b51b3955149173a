/*
 * Records how the user dismissed the window and how long it stayed open. Each dismissal handler
 * goes through Finish, which stores a result string and then closes. The stopwatch runs from
 * Opened to Closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Diagnostics;

namespace TalriRia.Views;

public partial class RenewalOverlayWindow : Window
{
    private readonly Stopwatch _shown = new();
    /// <summary>
    /// Stays "later" if the window closes by any route other than Finish, such as the system close
    /// command.
    /// </summary>
    public string Result { get; private set; } = "later";
    public TimeSpan ShownFor => _shown.Elapsed;

    public RenewalOverlayWindow()
    {
        InitializeComponent();
        Opened += OnWindowOpened;
        Closed += OnWindowClosed;
        KeyDown += OnWindowKeyDown;
    }

    public RenewalOverlayWindow(string title, string message) : this()
    {
        TitleText.Text = title;
        MessageText.Text = message;
    }

    private void OnRenewClick(object? s, RoutedEventArgs e) => Finish("renew");
    private void OnLaterClick(object? s, RoutedEventArgs e) => Finish("later");
    private void OnScrimPressed(object? s, PointerPressedEventArgs e) => Finish("outside");

    private void OnWindowKeyDown(object? s, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Finish("esc");
    }

    private void OnWindowOpened(object? s, EventArgs e)
    {
        // Timing starts on Opened rather than in the constructor, so ShownFor leaves out setup
        // before display.
        _shown.Start();
        Activate();
    }

    private void OnWindowClosed(object? s, EventArgs e)
    {
        _shown.Stop();
    }

    private void Finish(string result)
    {
        // Assigned before Close so the result is already set when closing begins.
        Result = result;
        Close();
    }
}
