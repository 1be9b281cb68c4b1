using System;
using System.Collections.Generic;
using System.IO;
using Drarano.Core.Interfaces;
using Drarano.Core.Utils;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Context;
using Serilog.Settings.Configuration;

namespace Drarano.Core.Logger
{
    /// <summary>
    /// The Drarano logger on Serilog. Every call writes through the shared Serilog logger as it is
    /// at that moment, so loggers created before LoadConfig still reach the sinks it sets up.
    /// </summary>
    public class Logger : IAdvancedLogger
    {
        private readonly Type _type;

        public Logger()
        {
        }

        public Logger(Type type)
        {
            _type = type;
        }

        private Serilog.ILogger Log => _type == null ? Serilog.Log.Logger : Serilog.Log.Logger.ForContext(_type);

        /// <summary>
        /// Reads the Serilog section (sinks, levels, enrichers) and adds a daily file under
        /// LoggerUtility.GetLogDirectoryPath().
        /// </summary>
        public static void LoadConfig(IConfiguration configuration)
        {
            Serilog.Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration, new ConfigurationReaderOptions(typeof(ConsoleLoggerConfigurationExtensions).Assembly))
                .Enrich.FromLogContext()
                .WriteTo.File(Path.Combine(LoggerUtility.GetLogDirectoryPath(), "log-.txt"), rollingInterval: RollingInterval.Day,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext} {Message:lj} {Properties}{NewLine}{Exception}")
                .CreateLogger();
        }

        public static IDisposable PushProperty(string name, object value)
        {
            return LogContext.PushProperty(name, value);
        }

        public Interfaces.ILogger GetInstance(Type type) => new Logger(type);

        public void Debug(string message) => Log.Debug("{Message:l}", message);

        public void Info(string message) => Log.Information("{Message:l}", message);

        public void Info(string message, Dictionary<string, string> properties) => Log.Information("{Message:l} {@Properties}", message, properties);

        public void Warn(string message) => Log.Warning("{Message:l}", message);

        public void Error(string message) => Log.Error("{Message:l}", message);

        public void Error(string message, Exception exception) => Log.Error(exception, "{Message:l}", message);
    }
}
