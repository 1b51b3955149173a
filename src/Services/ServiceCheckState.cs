namespace TalriRia.Services;

/// <summary>Verdict of one probed service in the service check.</summary>
public enum ServiceCheckState { Ok, Slow, Down }
