// Stand-in, compiled only on non-Windows hosts: the Windows App Runtime DLL is not there, so the
// module initializer's EnsureIsLoaded call succeeds without loading anything (HRESULT S_OK).
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class NativeMethods
{
    internal static int WindowsAppRuntime_EnsureIsLoaded() => 0;
}
