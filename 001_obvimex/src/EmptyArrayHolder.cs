/// <summary>
/// Holds one shared zero-length array per element type T, created once for each T.
/// </summary>
internal static class EmptyArrayHolder<T>
{
    public static readonly T[] Empty = new T[0];
}
