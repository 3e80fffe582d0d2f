// Members of newer .NET that the files call and net48 lacks.
namespace Nova
{
    static class Compat
    {
        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // The compiler calls this for array ranges such as raw[..16].
    static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
