namespace TalriRia.Models;

/// <summary>Priority of a proactive message; higher values are shown first.</summary>
public enum JalrariaPriority { Low = 1, Normal = 3, High = 5 }
