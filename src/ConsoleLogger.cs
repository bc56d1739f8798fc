/*
 * Logger that writes timestamped messages to a monthly log file and, depending on the call, to the
 * console as well. The constructor opens the file for appending; WriteMessage flushes after each
 * message, and CloseLogWriter must run at the end so unflushed empty lines are written. Warn and
 * Info also print to the console, Debug and Error go to the file only, and Progress and Temp
 * overwrite one console line without logging.
 */
using System;
using System.IO;
using MSAna.Utils;

namespace MSAna.CommandLine
{
    internal class ConsoleLogger : ILogger
    {
        /// <summary>
        /// Static, so creating a second instance replaces the writer for all instances.
        /// </summary>
        private static StreamWriter _logFileWriter;
        private const string _logSubDirName = "Log";

        public ConsoleLogger(string baseDir)
        {
            // Path to log dir
            var logDir = Path.Combine(baseDir, _logSubDirName);
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }
            // One file per calendar month, named MSAnaLog_<year>-<month>.log and appended to
            // across runs.
            var logfile = "MSAnaLog" + DateTime.Today.ToString("_yyyy-MM") + ".log";

            _logFileWriter = new StreamWriter(Path.Combine(logDir, logfile), true);
        }

        public void CloseLogWriter()
        {
            _logFileWriter.Close();
        }

        public void WriteMessage(String message, bool consoleOutput)
        {
            if (consoleOutput)
            {
                Console.WriteLine(message);
            }
            _logFileWriter.Write(DateTime.Now.ToString() + " ");
            _logFileWriter.WriteLine(message);
            _logFileWriter.Flush();
        }

        public void ShowMessage(string message)
        {
            Console.Write(message);
            // The spaces overwrite the tail of a longer earlier message, and "\r" returns the
            // cursor so the next call writes over this line.
            Console.Write("                                              ");
            Console.Write("\r");
        }

        public void WriteEmptyLine(bool consoleOutput = false)
        {
            if (consoleOutput)
            {
                Console.WriteLine("");
            }
            _logFileWriter.WriteLine("");
        }

        #region Implementation of ILogger
        public void Debug(string msg)
        {
            WriteMessage(msg, false);
        }

        public void Warn(string msg)
        {
            WriteMessage(msg, true);
        }

        public void Error(string msg)
        {
            WriteMessage(msg, false);
        }

        public void Info(string msg)
        {
            WriteMessage(msg, true);
        }

        public void Progress(string msg, double fraction)
        {
            // "P01" gives a percentage with one decimal, so 0.4567 becomes 45.7 with a percent
            // sign.
            var text = msg + ": " + fraction.ToString("P01");
            ShowMessage(text);
        }

        public void Temp(string msg)
        {
            ShowMessage(msg);
        }

        #endregion
    }
}
