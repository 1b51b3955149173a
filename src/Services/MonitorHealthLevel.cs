namespace TalriRia.Services;

/// <summary>Severity of the traffic monitor's health verdict.</summary>
public enum MonitorHealthLevel { Ok, Waiting, Warning, Error }
