namespace Fortress.Defense.Ransomware;

/// <summary>What the guard concluded about a document after it closed.</summary>
public enum DocumentState
{
    /// <summary>No sign against it.</summary>
    Intact = 1,

    /// <summary>Its content turns opaque: ransomware leaves the file, it does not delete it.</summary>
    Broken = 2,

    /// <summary>
    /// Zero, so a default-valued state reads as Unknown rather than as a verdict.
    /// </summary>
    Unknown = 0,
}
