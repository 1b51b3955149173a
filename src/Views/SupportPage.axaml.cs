using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalriRia.ViewModels;
using TalriRia.Services;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;

namespace TalriRia.Views;

public partial class SupportPage : UserControl
{
    private ScrollViewer _chatScrollViewer;
    private ItemsControl _messagesItemsControl;
    private bool _isSubscribed;
    private bool _isAnimatingScroll;

    // Auto-scroll "latch". While the user is at (or near) the
    // bottom, every layout change keeps them glued there. The moment the user
    // scrolls away, auto-scroll stops; reaching the bottom again re-latches.
    private bool _stuckToBottom = true;
    private const double StickToBottomSlack = 24;

    public SupportPage()
    {
        InitializeComponent();
        
        this.AttachedToVisualTree += OnAttachedToVisualTree;
        this.DetachedFromVisualTree += OnDetachedFromVisualTree;
    }
    
    private void OnAttachedToVisualTree(object sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        _chatScrollViewer = this.FindControl<ScrollViewer>("ChatScrollViewer");
        if (_chatScrollViewer != null)
        {
            _messagesItemsControl = _chatScrollViewer.FindDescendantOfType<ItemsControl>();
            _chatScrollViewer.ScrollChanged += OnScrollChanged;
        }
        
        if (DataContext is MainViewModel vm && !_isSubscribed)
        {
            vm.ChatMessages.CollectionChanged += OnChatMessagesChanged;
            vm.PropertyChanged += OnVmPropertyChanged;
            _isSubscribed = true;

            UpdateDateHeaderFromScroll();

            if (vm.ChatMessages.Count > 0)
            {
                Dispatcher.UIThread.Post(async () =>
                {
                    await Task.Delay(150);
                    await AnimateScrollToEnd(1000);
                }, DispatcherPriority.Background);
            }
        }
    }
    
    private void OnDetachedFromVisualTree(object sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        _isAnimatingScroll = false;
        if (_chatScrollViewer != null)
        {
            _chatScrollViewer.ScrollChanged -= OnScrollChanged;
        }
        
        if (DataContext is MainViewModel vm && _isSubscribed)
        {
            vm.ChatMessages.CollectionChanged -= OnChatMessagesChanged;
            vm.PropertyChanged -= OnVmPropertyChanged;
            _isSubscribed = false;
        }
    }
    
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.IsSupportChat))
        {
            if (DataContext is MainViewModel vm && vm.IsSupportChat && _chatScrollViewer != null)
            {
                _stuckToBottom = true;
                ScrollChatToEndReliably();
            }
        }
        
        if (e.PropertyName == nameof(MainViewModel.IsChatSending))
        {
            if (DataContext is MainViewModel vm && vm.IsChatSending && 
                vm.IsSupportChat && _chatScrollViewer != null)
            {
                // A message we just sent → return to the bottom from wherever
                // we were reading, and let the latch follow from there.
                _stuckToBottom = true;
                ScrollChatToEndReliably();
            }
        }
    }

    private async void ScrollChatToEndReliably()
    {
        if (_chatScrollViewer == null) return;

        // Only follow the bottom while the latch holds.
        if (!_stuckToBottom) return;

        // New messages may arrive while we scroll, so settle over several
        // frames instead of a single attempt.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            await Task.Delay(attempt == 0 ? 50 : 90);
            if (_chatScrollViewer == null || !_stuckToBottom) return;
            if (_isAnimatingScroll) _isAnimatingScroll = false;

            var last = GetLastMessageContainer();
            if (last != null)
            {
                // Realize the last item first; its arrange pass synchronously grows
                // the extent, and BringIntoView then lands past that new height.
                last.BringIntoView();
            }
            else
            {
                _chatScrollViewer.ScrollToEnd();
            }

            // ScrollToEnd only targets extent measured *before* nested layout —
            // top the offset back up to the fresh bottom every time.
            var maxOffsetNow = Math.Max(0, _chatScrollViewer.Extent.Height - _chatScrollViewer.Viewport.Height);
            _chatScrollViewer.Offset = new Avalonia.Vector(_chatScrollViewer.Offset.X, maxOffsetNow);
        }

        LogChatScrollGeometry();
        UpdateDateHeaderFromScroll();
    }

    /// <summary>
    /// Logs the scroll geometry of the chat and how far the last message's
    /// bottom lies from the end of the scroll extent.
    /// </summary>
    private void LogChatScrollGeometry()
    {
        try
        {
            var sv = _chatScrollViewer;
            var last = GetLastMessageContainer();
            var host = (sv?.Content as Avalonia.Visual);
            if (host == null || last == null) return;
            var bottomPoint = last.TranslatePoint(new Avalonia.Point(0, last.Bounds.Height), host);
            if (bottomPoint == null) return;
            var lastBottom = bottomPoint.Value.Y;
            double gap = lastBottom - sv!.Extent.Height;
            FileLogger.Instance.LogInfo("ChatScroll",
                $"extent={sv.Extent.Height:F1} viewport={sv.Viewport.Height:F1} offset={sv.Offset.Y:F1} " +
                $"lastBottom={bottomPoint.Value.Y:F1} gap={gap:F1}");
        }
        catch
        {
            // Diagnostics must never break scrolling.
        }
    }

    private Control GetLastMessageContainer()
    {
        var itemsControl = _messagesItemsControl ??= _chatScrollViewer?.FindDescendantOfType<ItemsControl>();
        if (itemsControl == null) return null;
        var count = itemsControl.ItemCount;
        return count <= 0 ? null : itemsControl.ContainerFromIndex(count - 1);
    }

    private async Task AnimateScrollToEnd(int durationMs)
    {
        if (_chatScrollViewer == null) return;
        if (_isAnimatingScroll) _isAnimatingScroll = false;
        await Task.Delay(20);
        var startY = _chatScrollViewer.Offset.Y;
        var endY = _chatScrollViewer.Extent.Height - _chatScrollViewer.Viewport.Height;
        if (endY <= startY) return;
        var distance = endY - startY;
        var totalFrames = durationMs / 16;
        if (totalFrames < 1) totalFrames = 1;
        _isAnimatingScroll = true;

        for (int i = 1; i <= totalFrames; i++)
        {
            if (!_isAnimatingScroll) return;
            var t = (double)i / totalFrames;
            double eased = t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
            var newY = startY + distance * eased;
            _chatScrollViewer.Offset = new Avalonia.Vector(_chatScrollViewer.Offset.X, newY);
            await Task.Delay(16);
        }
        
        _chatScrollViewer.Offset = new Avalonia.Vector(_chatScrollViewer.Offset.X, endY);
        _isAnimatingScroll = false;
        UpdateDateHeaderFromScroll();
    }

    private void SnapScrollToEnd()
    {
        if (_chatScrollViewer == null) return;
        if (_isAnimatingScroll) _isAnimatingScroll = false;
        _chatScrollViewer.ScrollToEnd();
        UpdateDateHeaderFromScroll();
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_chatScrollViewer != null)
        {
            var maxOffset = Math.Max(0, _chatScrollViewer.Extent.Height - _chatScrollViewer.Viewport.Height);

            // Did the extent/viewport change (content arrived) vs. a pure user
            // scroll (extent & viewport unchanged, only offset moved)?
            bool layoutChanged = e.ExtentDelta.Y != 0 || e.ViewportDelta.Y != 0;

            // Content arrived while we were supposedly at the bottom → re-own
            // the bottom. Without it, every new message left the view
            // mid-list because nothing ever pulled it back down.
            if (layoutChanged && _stuckToBottom && !_isAnimatingScroll && _chatScrollViewer.Offset.Y < maxOffset - 0.5)
            {
                _chatScrollViewer.Offset = new Avalonia.Vector(_chatScrollViewer.Offset.X, maxOffset);
            }
            else if (!layoutChanged)
            {
                _stuckToBottom = _chatScrollViewer.Offset.Y >= maxOffset - StickToBottomSlack;
            }
        }

        UpdateDateHeaderFromScroll();
    }

    private const int EstimatedMessageRowHeight = 77;

    private void UpdateDateHeaderFromScroll()
    {
        if (_chatScrollViewer == null || !(DataContext is MainViewModel vm) || vm.ChatMessages.Count == 0)
            return;

        var firstVisibleIndex = (int)((_chatScrollViewer.Offset.Y + 50.0) / EstimatedMessageRowHeight);
        firstVisibleIndex = Math.Max(0, Math.Min(firstVisibleIndex, vm.ChatMessages.Count - 1));

        vm.UpdateChatDateHeader(firstVisibleIndex);
    }

    private void OnChatMessagesChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add && _chatScrollViewer != null)
        {
            ScrollChatToEndReliably();
        }

        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            Dispatcher.UIThread.Post(() => UpdateDateHeaderFromScroll(), DispatcherPriority.Background);
        }
    }
}
