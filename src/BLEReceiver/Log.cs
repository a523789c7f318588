using System;
using System.IO;
using System.Reflection;

namespace BLEReceiver
{
    /// <summary>
    /// Class Log.
    /// </summary>
    /// <remarks>To log out to a file, the method SetFilePath has to be called before anything is logged.</remarks>
    public static class Log
    {
        /// <summary>
        /// Defines a log level
        /// </summary>
        public enum LogLevels
        {
            /// <summary>
            /// Log a fatal error
            /// </summary>
            Fatal = 0,

            /// <summary>
            /// Log an error
            /// </summary>
            Error = 1,

            /// <summary>
            /// Log a warning
            /// </summary>
            Warning = 2,

            /// <summary>
            /// Log general 
            /// </summary>
            Information = 3,

            /// <summary>
            /// Log for debugging
            /// </summary>
            Debug = 4,

            /// <summary>
            /// Log verbose
            /// </summary>
            Verbose = 5
        }

        /// <summary>
        /// The log file name
        /// </summary>
        public const string LOG_FILE_NAME = "BLE_Receiver.log";

        /// <summary>
        /// The IsOpen check
        /// </summary>
        public static bool IsOpen = false;

        /// <summary>
        /// The log level
        /// </summary>
        public static LogLevels LogLevel = LogLevels.Information;

        /// <summary>
        /// The log file
        /// </summary>
        private static StreamWriter _logWriter;

        /// <summary>
        /// Set the file path for output logging
        /// </summary>
        /// <param name="filePath">File path</param>
        public static void SetFilePath(string filePath)
        {
            // If the file cannot be opened, logging goes on to the console only and IsOpen stays
            // false.
            try
            {
                // The path is joined directly to the name with no separator, so filePath must
                // already end in a separator. The timestamp gives each run its own file, for
                // example "20240105-093012_BLE_Receiver.log".
                _logWriter = new StreamWriter(filePath + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_" + LOG_FILE_NAME);
                IsOpen = true;
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                // This start message goes to the new file because IsOpen was set just above.
                Information($"Starting BLE Receiver v.{version}");
            }
            catch (Exception e)
            {
                Console.Write("Could not open the log file for writing. " + e.Message + "\n");
            }
        }

        /// <summary>
        /// Write a line out to the logging
        /// </summary>
        /// <param name="message">The message</param>
        /// <param name="logLevel">The log level</param>
        private static void WriteLine(string message, string logLevel)
        {
            // Example line: "240105 09:30:12.123 - I - Started" followed by a newline.
            string msg = DateTime.Now.ToString("yyMMdd HH:mm:ss.fff") + " - " + logLevel + " - " + message + "\n";
            try
            {
                if (IsOpen)
                {
                    _logWriter.Write(msg);

                    // Flush on each write if logging level is Debug or Verbose
                    if (LogLevel > LogLevels.Information)
                    {
                        _logWriter.Flush();
                    }
                }
            }
            catch
            {
                // ignored
            }

            // The caller sets the colour before calling this method; the console is reset to white
            // after each line so the colour does not carry over to later output.
            Console.Write(msg);
            Console.ForegroundColor = ConsoleColor.White;
        }

        /// <summary>
        /// Log information
        /// </summary>
        /// <param name="message">Information message</param>
        public static void Information(string message)
        {
            if (LogLevel >= LogLevels.Information)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                WriteLine(message, "I");
            }
        }

        /// <summary>
        /// Log debug
        /// </summary>
        /// <param name="message">Debug mesage</param>
        public static void Debug(string message)
        {
            if(LogLevel >= LogLevels.Debug)
            {
                Console.ForegroundColor = ConsoleColor.Magenta;
                WriteLine(message, "D");
            }
        }

        /// <summary>
        /// Log verbose
        /// </summary>
        /// <param name="message">Verbose message</param>
        public static void Verbose(string message)
        {
            if (LogLevel >= LogLevels.Verbose)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                WriteLine(message, "V");
            }
        }

        /// <summary>
        /// Log warning
        /// </summary>
        /// <param name="message">Warning message</param>
        public static void Warning(string message)
        {
            if (LogLevel >= LogLevels.Warning)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                WriteLine(message, "W");
            }
        }

        /// <summary>
        /// Log error
        /// </summary>
        /// <param name="message">Error message</param>
        public static void Error(string message)
        {
            if (LogLevel >= LogLevels.Error)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                WriteLine(message, "E");
            }
        }

        /// <summary>
        /// Log fatal error
        /// </summary>
        /// <param name="message">Fatal error message</param>
        public static void Fatal(string message)
        {
            // Fatal is the lowest level, so this test holds for every defined level and fatal
            // messages are always written.
            if (LogLevel >= LogLevels.Fatal)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                WriteLine(message, "F");
            }
        }

        /// <summary>
        /// Call this before shutdown when the level is Information or lower, because buffered lines
        /// are not written to the file until a flush.
        /// </summary>
        public static void Flush()
        {
            if (IsOpen)
            {
                _logWriter.Flush();
            }
        }
    }
}
