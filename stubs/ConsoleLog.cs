// Stand-in for the agent's log: writes the level and the message to the console.
using System;
using Torritix.Client.Framework.Interfaces;

namespace Stubs
{
    public sealed class ConsoleLog : ILog
    {
        public void Trace(string message) => Console.WriteLine("TRACE " + message);
        public void Debug(string message) => Console.WriteLine("DEBUG " + message);
        public void Info(string message) => Console.WriteLine("INFO  " + message);
        public void Error(string message) => Console.WriteLine("ERROR " + message);
    }
}
