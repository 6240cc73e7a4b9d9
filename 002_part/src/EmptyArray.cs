/// <summary>
/// Shared empty array instance per element type
/// </summary>
internal static class EmptyArray<T>
{
    /// <summary>
    /// A zero-length array holds nothing that can be written, so this one instance serves every
    /// caller.
    /// </summary>
    public static readonly T[] Empty = new T[0];
}
