namespace TalriRia.Services;

/// <summary>Which way a service's traffic goes in the traffic monitor.</summary>
public enum ServicePath { Idle, Direct, Server, Mixed }
