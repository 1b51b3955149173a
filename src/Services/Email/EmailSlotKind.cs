namespace TalriRia.Services.Email;

/// <summary>What the slot under the e-mail field shows.</summary>
public enum EmailSlotKind { Hint, Error, Fix, Chips }
