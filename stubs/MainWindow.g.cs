// Stand-in, compiled only on non-Windows hosts, for what the WinUI XAML compiler generates from
// src/LordeLia/MainWindow.xaml: the x:Name fields and InitializeComponent, here building the same
// element tree in code.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace LordeLia;

public sealed partial class MainWindow
{
    internal WebView2 WebView = null!;
    internal Grid Splash = null!;
    internal Microsoft.UI.Xaml.Shapes.Path SplashIcon = null!;
    internal TextBlock SplashWordmark = null!;

    private void InitializeComponent()
    {
        WebView = new WebView2();
        SplashIcon = new Microsoft.UI.Xaml.Shapes.Path
        {
            Fill = new SolidColorBrush(Microsoft.UI.Colors.White),
            Stretch = Stretch.Uniform,
            Width = 96,
            Height = 96,
        };
        SplashWordmark = new TextBlock
        {
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var mark = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        mark.Children.Add(SplashIcon);
        mark.Children.Add(SplashWordmark);
        Splash = new Grid();
        Splash.Children.Add(mark);
        var root = new Grid();
        root.Children.Add(WebView);
        root.Children.Add(Splash);
        Content = root;
    }
}
