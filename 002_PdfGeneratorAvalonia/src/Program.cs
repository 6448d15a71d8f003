/*
 * Starts the Avalonia desktop app with the App class, detecting the platform, using the Inter font
 * and sending framework logs to trace output.
 */
using System;
using Avalonia;

namespace PdfGeneratorAvalonia
{
    internal class Program
    {
        [STAThread]
        public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace();
    }
}
