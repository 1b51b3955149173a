namespace TalriRia.Services;

/// <summary>What the service check suggests to the user.</summary>
public enum ServiceCheckHint { None, TurnOnVpn, ChangeServer, LocalOnly }
