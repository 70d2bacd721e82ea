namespace Fortress.Defense.Usb;

/// <summary>
/// Allow is the first member and so the default value of an unset mode.
/// </summary>
public enum UsbMode { Allow, Scan, ReadOnly, Block }
