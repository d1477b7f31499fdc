// Stand-in, compiled only on non-Windows hosts, for what the WinUI XAML compiler generates from
// src/LordeLia/App.xaml: InitializeComponent (merging XamlControlsResources) and the program's Main.
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LordeLia;

public partial class App
{
    private void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
    }

    [STAThread]
    private static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(callbackParams =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
    }
}
