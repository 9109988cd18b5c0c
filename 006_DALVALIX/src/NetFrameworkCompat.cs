#pragma warning disable CS0436 // RuntimeHelpers below is meant to hide the framework's for the compiler.

// What the code calls from newer .NET that neither .NET Framework 4.8 nor the Polyfill package gives: the smallest
// equivalents, so the sources stay as written.
namespace System.Runtime.CompilerServices
{
    [Microsoft.CodeAnalysis.Embedded]
    internal static class RuntimeHelpers
    {
        /// <summary>The framework's own value, which this class hides from the compiler.</summary>
        public static int OffsetToStringData { get; } = (int)typeof(object).Assembly
            .GetType(typeof(RuntimeHelpers).FullName).GetProperty(nameof(OffsetToStringData)).GetValue(null);

        /// <summary>What the compiler calls for <c>array[range]</c>.</summary>
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace System.Windows.Forms
{
    [Microsoft.CodeAnalysis.Embedded]
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace DALVALIX
{
    [Microsoft.CodeAnalysis.Embedded]
    internal static class NetFrameworkCompat
    {
        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
            public static int Size => IntPtr.Size;
        }

        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }

        extension(Application)
        {
            /// <summary>.NET Framework takes the DPI mode from the manifest: nothing to set at run time.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
    }
}
