// Stand-in for the fixed-size arrays of Ryujinx.Common that the shader translator's graphics state
// takes; only what SpirvHarness uses.
using System.Runtime.CompilerServices;

namespace Ryujinx.Common.Memory;

[InlineArray(32)]
public struct Array32<T>
{
    private T _element;
}

[InlineArray(8)]
public struct Array8<T>
{
    private T _element;
}
