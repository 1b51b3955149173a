namespace TalriRia.Models;

/// <summary>Kind of an in-app notification (Notification.Type).</summary>
public enum AppNotificationType { Info, Success, Warning, Error }
