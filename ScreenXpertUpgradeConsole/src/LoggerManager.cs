using System;

namespace ScreenXpertUpgradeConsole
{
    /// <summary>
    /// Trace lines through the ETW DLL. A missing DLL only loses the line.
    /// </summary>
    static class LoggerManager
    {
        public static void TraceMessage(string message)
        {
            Write(message);
        }

        public static void TraceMessage(string message, string function, int line)
        {
            Write("[" + function + ":" + line + "] " + message);
        }

        private static void Write(string text)
        {
            try
            {
                Utility.TraceLoggerWriteA(text);
            }
            catch (Exception)
            {
            }
        }
    }
}
