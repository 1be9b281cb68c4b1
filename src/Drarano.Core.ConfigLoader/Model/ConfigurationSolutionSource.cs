/*
 * Holds one configuration source entry as a name, a location and a source string.
 */
namespace Drarano.Core.ConfigLoader.Model
{
    public class ConfigurationSolutionSource
    {
        public string name { get; set; }
        public string location { get; set; }
        public string source { get; set; }
    }
}
