// Stand-in for the maker's PluginCommon library, which no registry serves: it turns on the
// SmartInspect stand-in for one application. The host and port of the log console are not used.
using Gurock.SmartInspect;

namespace PluginCommon
{
    public static class SiLogHelper
    {
        public static bool TryInitializeLog(string appName, string host, int port, bool enable)
        {
            SiAuto.Main.AppName = appName;
            SiAuto.Main.Enabled = enable;
            return enable;
        }
    }
}
