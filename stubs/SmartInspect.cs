// Stand-in for Gurock SmartInspect's logging, which no registry serves. Once turned on, it writes
// each entry as one line on standard error: level, application, text. The console that the real
// library sends to is a Windows program and is not rebuilt.
using System;

namespace Gurock.SmartInspect
{
    public static class SiAuto
    {
        public static readonly Session Main = new Session();
    }

    public class Session
    {
        internal string AppName;
        internal bool Enabled;

        public void LogMessage(string title, params object[] args)
        {
            Write("Message", string.Format(title, args));
        }

        public void LogError(string title, params object[] args)
        {
            Write("Error", string.Format(title, args));
        }

        public void LogException(Exception ex)
        {
            Write("Error", ex.GetType().FullName + ": " + ex.Message);
        }

        private void Write(string level, string text)
        {
            if (Enabled)
            {
                Console.Error.WriteLine("{0} [{1}] {2}", level, AppName, text);
            }
        }
    }
}
