namespace TalriRia.Services.Email;

/// <summary>Icon of an e-mail failure; the view looks up the resource "EmailIcon" + name.</summary>
public enum EmailIcon { Warning, Clock, Expired, Lock, Network, Seal, Search, User }
