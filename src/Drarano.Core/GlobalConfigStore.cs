/*
 * Process-wide static slots for product, tenant, host and process details, plus a map of
 * environment values. Each property starts null and stays null until some caller assigns it. All
 * code in the process shares the same values, and no locking guards them.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlTypes;

namespace Drarano.Core
{
    public static class GlobalConfigStore
    {
        public static string ProductName { get; set; }
        public static string Tenant { get; set; }
        public static string IP { get; set; }
        public static string HostName { get; set; }
        public static string ApplicationPath { get; set; }
        public static string EntryPoint { get; set; }
        public static string VersionNumber { get; set; }
        public static string ProcessName { get; set; }
        public static string ProcessId { get; set; }
        public static string ReleaseDate { get; set; }
        public static string EndOfSupport { get; set; }
        public static string EndOfSale { get; set; }

        public static Dictionary<string, string> EnvironmentValues { get; set; }



    }
}
