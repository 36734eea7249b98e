/*
 * Stand-in for the integration platform's Realisable.Log: the trace file the connector writes to.
 */
using System;
using System.IO;

namespace Realisable.Log
{
    public static class TraceUtility
    {
        /// <summary>
        /// Appends the message as one line to the file, relative to the working directory.
        /// </summary>
        public static void WriteToTrace(string fileName, string message)
        {
            File.AppendAllText(fileName, message + Environment.NewLine);
        }
    }
}
