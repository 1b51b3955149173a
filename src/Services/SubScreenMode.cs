namespace TalriRia.Services;

/// <summary>State of the My subscription screen.</summary>
public enum SubScreenMode { Loading, Content, Error }
