/*
 * Describes one product's configuration by status, code, name, profile and version, with its
 * sources split into three lists of ConfigurationSolutionSource entries: run-time, solution and
 * global.
 */
using System.Collections.Generic;

namespace Drarano.Core.ConfigLoader.Model
{
    public class ProductConfiguration
    {
        public bool status { get; set; }
        public string code { get; set; }
        public string name { get; set; }
        public string profile { get; set; }
        public string version { get; set; }
        /// <summary>
        /// The three lists stay null unless they are assigned.
        /// </summary>
        public List<ConfigurationSolutionSource> configurationRunTimeSource { get; set; }
        public List<ConfigurationSolutionSource> configurationSolutionSource { get; set; }
        public List<ConfigurationSolutionSource> configurationGlobalSource { get; set; }
    }
}
