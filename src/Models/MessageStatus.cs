namespace TalriRia.Models;

/// <summary>Delivery state of a support chat message; persisted by name.</summary>
public enum MessageStatus { Sending, Sent, Failed }
