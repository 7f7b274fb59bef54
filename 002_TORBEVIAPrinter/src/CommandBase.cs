using System;
using System.Diagnostics;
using System.IO;

namespace TORBEVIA.Printer
{
    public abstract class CommandBase
    {
        /// <summary>
        /// Leaves files and registry entries untouched.
        /// </summary>
        public bool Test { get; set; }

        public bool Debug { get; set; }

        public string ErrorLogFileName { get; set; }

        public abstract int Execute();

        /// <summary>
        /// Records the exception and returns -100. In Debug mode, an attached debugger takes
        /// priority over the log file, and the log file takes priority over stderr. Outside Debug
        /// mode, the exception is recorded only when a log file name is set.
        /// </summary>
        protected int ReportException(Exception ex)
        {
            if (Debug)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                else if (ErrorLogFileName != null)
                {
                    File.AppendAllText(ErrorLogFileName, "Exception: " + ex.Message + ex.StackTrace);
                }
                else
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
            else
            {
                if (ErrorLogFileName != null)
                {
                    File.AppendAllText(ErrorLogFileName, "Exception: " + ex.Message + ex.StackTrace);
                }
            }

            return -100;
        }
    }
}
