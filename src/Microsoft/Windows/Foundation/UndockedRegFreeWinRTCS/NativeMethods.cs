using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    /// <summary>
    /// ExactSpelling means only this exact export name is looked up, with no A/W suffix probing;
    /// callers must check the returned status code.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// This is a helpful function in the Windows App SDK package which
        /// will dynamically load the framework at runtime, like the generated
        /// MddBootstrap code does.
        /// </summary>
        /// <returns>The status code for the operation.</returns>
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
