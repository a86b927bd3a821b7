namespace PokoHex.Core;

/// <summary>
/// An item id with its name in one language.
/// </summary>
public sealed record ItemInfo(ushort Value, string Text);
