namespace System.Runtime.CompilerServices;

/// <summary>The member the compiler calls for a range on an array (<c>parts[..star]</c>), missing before .NET Core 3.</summary>
internal static class RuntimeHelpers
{
    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }
}
