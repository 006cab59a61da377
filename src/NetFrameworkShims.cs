// The three APIs that the code uses and that net48 lacks (and Polyfill does not supply).
using System.Net;

static class NetFrameworkShims
{
    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>No effect on net48: its folder dialog has no title of its own.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(Application)
    {
        /// <summary>No effect on net48, whose DPI awareness comes from the manifest.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}

enum HighDpiMode { Unaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
