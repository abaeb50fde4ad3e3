/*
 * Event data pairing a log level with a message, both fixed when constructed.
 */
using System;

namespace WelmeVik.PrintQueue.Agent
{
    public class WorkerLogEventArgs : EventArgs
    {
        public LogLevel Level { get; }
        public string Message { get; }

        public WorkerLogEventArgs(LogLevel level, string message)
        {
            Level = level;
            Message = message;
        }
    }
}
