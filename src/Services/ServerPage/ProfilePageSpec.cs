using System.Collections.Generic;

namespace TalriRia.Services.ServerPage;

/// <summary>
/// Page settings of a profile: link is the start URL, web_style the page style,
/// alt the failover addresses.
/// </summary>
public sealed class ProfilePageSpec
{
    public string Link { get; set; }
    public string WebStyle { get; set; }
    /// <summary>
    /// Null when the field is absent or has no usable entries; the converter never sets an empty
    /// list.
    /// </summary>
    public List<string> Alt { get; set; }
}
