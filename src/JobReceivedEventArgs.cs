/*
 * Event data for a received job: a queue id, a name and the raw job bytes, all fixed at
 * construction.
 */
using System;

namespace WelmeVik.PrintQueue.Agent
{
    public class JobReceivedEventArgs : EventArgs
    {
        public int QueueId { get; }
        public string Name { get; }
        public byte[] Data { get; }

        public JobReceivedEventArgs(int queueId, string name, byte[] data)
        {
            // The array reference is stored as given, so whoever raises the event shares the same
            // byte array with every handler.
            QueueId = queueId;
            Name = name;
            Data = data;
        }
    }
}
