namespace STOKeybindManager;

internal static class Program
{
    /// <summary>
    /// Windows Forms and WebView2 both need a single-threaded apartment UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // Explicitly opt into modern Windows Forms defaults for high DPI rendering.
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
