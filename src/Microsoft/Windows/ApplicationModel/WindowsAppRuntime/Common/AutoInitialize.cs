/*
 * Runs the Windows App SDK load step when this module initializes, before its other code runs.
 */
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common;

internal class AutoInitialize
{
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void InitializeWindowsAppSDK()
    {
        Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
    }
}
