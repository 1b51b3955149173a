namespace TalriRia.Services.Avatar;

/// <summary>Which e-mail offer the Profile header shows.</summary>
public enum ProfileOffer { None, Save, Restore }
