/*
 * Contract for loading an Assembly from a file path given as a string.
 */
using System.Reflection;

namespace CalneVia.Infrastructure.Plugins;

public interface IAssemblyLoader
{
    Assembly LoadFrom(string path);
}
