using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalriRia.Models;

/// <summary>
/// Represents a chat message with reactive properties for WhatsApp-style message actions
/// </summary>
public partial class ChatMessage : ObservableObject
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Text { get; set; } = string.Empty;
    
    /// <summary>
    /// Rich text content with interactive elements (phone numbers, links)
    /// </summary>
    public RichTextContent FormattedContent { get; set; }
    
    /// <summary>
    /// Whether this message has formatted rich text content with interactive elements
    /// </summary>
    public bool HasFormattedContent => FormattedContent?.HasInteractiveElements ?? false;
    
    public DateTime Timestamp { get; set; }
    
    /// <summary>
    /// Relative time string for display (recent messages) or HH:mm
    /// </summary>
    public string TimeFormatted
    {
        get
        {
            var elapsed = DateTime.Now - Timestamp;
            if (elapsed.TotalSeconds < 60)
                return "Сейчас";
            if (elapsed.TotalMinutes < 60)
                return $"{(int)elapsed.TotalMinutes} мин назад";
            return Timestamp.ToString("HH:mm");
        }
    }
    
    public bool IsUser { get; set; } // True if message from user, False if from ADM
    
    /// <summary>
    /// Message delivery status for sent messages (user -> server direction)
    /// </summary>
    [ObservableProperty]
    private MessageStatus _status = MessageStatus.Sent;
    
    /// <summary>
    /// True if this message has a delivery error that can be retried
    /// </summary>
    [ObservableProperty]
    private bool _isError;
    
    /// <summary>
    /// Error message content for delivery failures
    /// </summary>
    [ObservableProperty]
    private string _errorMessage;
    
    /// <summary>
    /// True if this message is currently sending, prevents double-send
    /// </summary>
    [ObservableProperty]
    private bool _isSending;

    /// <summary>
    /// Show Telegram self-service button in message bubble
    /// </summary>
    [ObservableProperty]
    private bool _showTelegramButton;

    /// <summary>
    /// Show operator contact button in message bubble
    /// </summary>
    [ObservableProperty]
    private bool _showOperatorButton;

    /// <summary>
    /// Show manage client button in message bubble
    /// </summary>
    [ObservableProperty]
    private bool _showManageButton;
}
