using System;
using System.Collections.Generic;

namespace Drarano.Core.Interfaces
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
        ILogger GetInstance(Type type);
    }

    /// <summary>
    /// Adds a message with named properties that are logged beside it.
    /// </summary>
    public interface ILoggerV2 : ILogger
    {
        void Info(string message, Dictionary<string, string> properties);
    }

    public interface IAdvancedLogger : ILoggerV2
    {
    }
}
