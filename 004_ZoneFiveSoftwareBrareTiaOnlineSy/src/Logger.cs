using System;
using System.Diagnostics;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    /// <summary>
    /// Writes the plug-in's errors to the trace output, named by the class they came from.
    /// </summary>
    class Logger
    {
        private string name;

        private Logger(string name)
        {
            this.name = name;
        }

        public static Logger GetLogger(Type type)
        {
            return new Logger(type.Name);
        }

        public void Error(Exception e)
        {
            Trace.WriteLine("ERROR " + name + ": " + e.Message);
        }
    }
}
