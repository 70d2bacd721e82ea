namespace Fortress.Defense.Usb;

/// <summary>
/// Off is the first member and so the default value of an unset mode. The names are also the
/// stored and wire values: Off (used normally), Detect (scanned when connected), ReadOnly, Block.
/// </summary>
public enum UsbMode { Off, Detect, ReadOnly, Block }
