// Stand-in for ExLogger, the engine's logger: each line goes to standard error with its level.
using System;

namespace ExLogger
{
    public enum LogLevel
    {
        DEBUG, INFO, WARN, ERROR
    }

    public class Logger
    {
        public void Log(LogLevel level, string format, params object[] args)
        {
            Console.Error.WriteLine("{0:u} {1} {2}", DateTime.Now, level, string.Format(format, args));
        }
    }
}
