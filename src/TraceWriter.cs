/*
 * Writes diagnostic trace lines tagged with the thread id, caller file, line and member. Lines go
 * to a named trace file and, when a debugger is attached, to the debug output. Tracing is on only
 * when the PRODEBUG configuration setting exists and converts to true.
 */
using Realisable.Utils;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ObviNo.Connectors.DBF
{
    internal static class TraceWriter
    {
        private const string FILE_NAME = "SageProLog.txt";

        private const string TRACE_FLAG = "PRODEBUG";

        private const string MESSAGE_FORMAT = "{0} - {1}";

        private static bool _trace;
        private static bool _initialized;

        /// <summary>
        /// The setting is read on first use and then cached for the life of the process, so later
        /// configuration changes have no effect.
        /// </summary>
        private static bool Trace
        {
            get
            {
                if (!_initialized)
                {
                    if (ConfigurationUtil.HasConfigSetting(TRACE_FLAG))
                    {
                        _trace = ConfigurationUtil.ConfigurationSetting(TRACE_FLAG).ConvertTo<bool>();
                    }

                    _initialized = true;
                }

                return _trace;
            }
        }

        /// <summary>
        /// Only the exception's message is written, without its type or stack trace.
        /// </summary>
        public static void WriteException(Exception e)
        {
            Write(e.Message);
        }

        /// <summary>
        /// Because this overload calls the caller-info overload itself, the member, file and line
        /// recorded are those of this method.
        /// </summary>
        public static void WriteError(string message, params object[] values)
        {
            WriteError(string.Format(message, values));
        }

        public static void WriteError(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            // Prefixes the message with "ERROR - ", for example "ERROR - No ARCUST record for that
            // guid".
            Write(string.Format(MESSAGE_FORMAT, "ERROR", message), memberName, sourceFilePath, sourceLineNumber);
        }

        public static void Write(string message, params object[] values)
        {
            Write(string.Format(message, values));
        }

        public static void Write(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (Trace)
            {
                // Produces lines such as "5 (path) - 72 - Initialise - message".
                var fullMessage = string.Format("{0} ({1}) - {2} - {3} - {4}", Thread.CurrentThread.ManagedThreadId, sourceFilePath, sourceLineNumber, memberName, message);

                if (Debugger.IsAttached)
                {
                    Debug.WriteLine(fullMessage);
                }

                // Failures while writing the trace file are swallowed, so tracing cannot interrupt
                // the caller.
                try
                {
                    Realisable.Log.TraceUtility.WriteToTrace(FILE_NAME, fullMessage);
                }
                catch
                {
                }
            }
        }
    }
}
