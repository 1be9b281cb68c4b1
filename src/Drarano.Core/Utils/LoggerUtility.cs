using System;
using System.IO;

namespace Drarano.Core.Utils
{
    public class LoggerUtility
    {
        /// <summary>
        /// Uses WELVETIX_LOGPATH from the .env file first, otherwise falls back to "logs" next to
        /// the base directory. Example: base "/app/bin/" is trimmed to "/app/bin", its parent is
        /// "/app", giving "/app/logs". The trim stops GetParent from returning the directory
        /// itself.
        /// </summary>
        public static string GetLogDirectoryPath()
        {

            // Try to get directory path from environment variables first
            string logDirectoryPath = GetEnvironmentLogDirectoryPath();

            // If environment variables don't have the path, return the default
            if (string.IsNullOrEmpty(logDirectoryPath))
            {
                // Default to the "logs" folder one level above the current directory
                logDirectoryPath = Path.Combine(Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).FullName, "logs");
            }

            return logDirectoryPath;
        }

        /// <summary>
        /// Check if running in a Docker container.
        /// </summary>
        /// <returns>True if running in a container, otherwise false.</returns>
        private static bool IsRunningInDocker()
        {
            return Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";
        }
       
        private static string GetEnvironmentLogDirectoryPath()
        {
            try
            {
                // Inside a container the .env file is ignored, so the default path always applies.
                if (IsRunningInDocker())
                    return "";

                // Assuming the .env file contains the WELVETIX_LOGPATH property
                string envFilePath = Path.Combine(Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).FullName, ".env");
                if (!File.Exists(envFilePath))
                {
                    return "";
                }

                foreach (string line in File.ReadAllLines(envFilePath))
                {
                    string trimmedLine = line.Trim();
                    if (!string.IsNullOrEmpty(trimmedLine) && !trimmedLine.StartsWith("#"))
                    {
                        // The limit of 2 keeps '=' inside the value. "KEY=" leaves one part and is
                        // skipped. The key is not trimmed, so "WELVETIX_LOGPATH =x" does not match.
                        // The first match wins, and quotes are kept.
                        string[] parts = trimmedLine.Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 2 && parts[0].Equals("WELVETIX_LOGPATH", StringComparison.OrdinalIgnoreCase))
                        {
                            return parts[1];
                        }
                    }
                }
            }
            catch (Exception) { }

            return "";
        }
    }
}
