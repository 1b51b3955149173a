/*
 * Defers building a control's XAML content until LoadWhen turns true, or queues that build for
 * later when LoadAfterFirstFrame is set. Initialization, logical-tree attachment and LoadWhen
 * changes all lead into Realize. Realize loads the template once, keeps its name scope for Find,
 * sets Child and raises ContentCreated.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.Templates;

namespace TalriRia.Controls;

/// <summary>
/// Holds its content as a template and builds it only when <see cref="LoadWhen"/> becomes true
/// or, with <see cref="LoadAfterFirstFrame"/>, through the deferred startup queue.
/// </summary>
public class LazyHost : Decorator
{
    public static readonly Avalonia.StyledProperty<bool> LoadWhenProperty =
        Avalonia.AvaloniaProperty.Register<LazyHost, bool>(nameof(LoadWhen), defaultValue: false);

    public bool LoadWhen
    {
        get => GetValue(LoadWhenProperty);
        set => SetValue(LoadWhenProperty, value);
    }

    public bool LoadAfterFirstFrame { get; set; }
    public string? Key { get; set; }
    public int Order { get; set; } = 10;

    [Avalonia.Metadata.Content]
    [Avalonia.Metadata.TemplateContent]
    public object? DeferredContent { get; set; }

    public bool IsRealized { get; private set; }

    private INameScope? _scope;
    private bool _queued;
    private bool _realizing;
    public event Action<Control>? ContentCreated;

    /// <summary>
    /// Returns null until Realize has loaded content with a name scope, or when the named element
    /// is missing or is not a T.
    /// </summary>
    public T? Find<T>(string name) where T : class => _scope?.Find(name) as T;

    public Control? Realize()
    {
        // The _realizing flag stops re-entry, such as a ContentCreated handler calling Realize
        // during loading, and simply returns the current Child.
        if (IsRealized || _realizing) return Child;
        if (DeferredContent is null) return null;
        _realizing = true;
        try
        {
            var result = TemplateContent.Load(DeferredContent);
            // This is set even when the template yields no root, so a null result is never
            // retried.
            IsRealized = true;
            var root = result?.Result;
            if (root is not null)
            {
                _scope = result!.NameScope;
                Child = root;
                ContentCreated?.Invoke(root);
            }
            return Child;
        }
        finally { _realizing = false; }
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        // Only a change to true starts a build, and setting it back to false never removes
        // realized content.
        if (change.Property == LoadWhenProperty && change.NewValue is true) Realize();
    }

    protected override void OnAttachedToLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        base.OnAttachedToLogicalTree(e);
        Arm();
    }

    /// <summary>
    /// Initialization and tree attachment both call Arm, so Arm must tolerate repeats, and _queued
    /// keeps the build from being enqueued twice.
    /// </summary>
    protected override void OnInitialized() { base.OnInitialized(); Arm(); }

    private void Arm()
    {
        if (IsRealized || DeferredContent is null) return;
        if (LoadWhen) { Realize(); return; }
        if (LoadAfterFirstFrame && !_queued)
        {
            _queued = true;
            Services.DeferredStartup.Enqueue(
                "lazy_" + (Key ?? Name ?? "host"), () => Realize(), Order);
        }
    }
}
