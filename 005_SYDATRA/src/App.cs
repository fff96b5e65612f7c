using System;
using System.Windows;

namespace SYDATRA;

/// <summary>
/// Program start: the WPF application with its main window.
/// </summary>
public class App : Application
{
    [STAThread]
    public static void Main()
    {
        var app = new App();
        app.Run(new Window { Title = "SYDATRA" });
    }
}
