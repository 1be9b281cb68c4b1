using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Loader;
using CalneVia.Contracts.Interfaces;
using Drarano.Core.Interfaces;

namespace CalneVia.Infrastructure.Plugins;

/// <summary>
/// Loads IRequestResponseMapper plugins from ./plugins/&lt;plugin&gt;.dll and keeps each mapper once
/// loaded.
/// </summary>
public class PluginLoader
{
    private static readonly ILogger _logger = new Drarano.Core.Logger.Logger(typeof(PluginLoader));
    private readonly IAssemblyLoader _assemblyLoader;
    private readonly ConcurrentDictionary<string, IRequestResponseMapper> _mappers = new();

    public static PluginLoader Instance { get; } = new(new DefaultAssemblyLoader());

    public PluginLoader(IAssemblyLoader assemblyLoader)
    {
        _assemblyLoader = assemblyLoader;
    }

    /// <summary>
    /// The mapper type named by handler, else the first mapper type of the plugin; null when the
    /// plugin or a mapper in it is not found.
    /// </summary>
    public IRequestResponseMapper? GetOrLoadMapper(string plugin, string? handler)
    {
        // A null handler gives the key "plugin|", an entry apart from any named handler, so one
        // plugin can hold several cached mappers.
        var cacheKey = $"{plugin}|{handler}";
        if (_mappers.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        try
        {
            // The folder is relative to the current working directory, not to the application's
            // base directory.
            var path = Path.Combine("plugins", $"{plugin}.dll");
            if (!File.Exists(path))
            {
                _logger.Error($"Plugin '{plugin}' not found at {Path.GetFullPath(path)}");
                return null;
            }

            // GetTypes throws when a type of the plugin cannot be loaded; the catch below turns
            // that into null. Failures are not cached, so the next call tries again.
            var mapperTypes = _assemblyLoader.LoadFrom(path).GetTypes()
                .Where(t => typeof(IRequestResponseMapper).IsAssignableFrom(t) && t is { IsClass: true, IsAbstract: false })
                .ToList();
            // A handler that names no type falls back to the first mapper type instead of failing.
            var mapperType = mapperTypes.FirstOrDefault(t => t.Name == handler || t.FullName == handler) ?? mapperTypes.FirstOrDefault();
            if (mapperType == null)
            {
                _logger.Error($"Plugin '{plugin}' holds no {nameof(IRequestResponseMapper)}");
                return null;
            }

            var mapper = (IRequestResponseMapper)Activator.CreateInstance(mapperType)!;
            _logger.Info($"Plugin '{plugin}' loaded with mapper {mapperType.FullName}");
            // When two callers race, both may create an instance, but only the first one stored is
            // returned from then on.
            return _mappers.GetOrAdd(cacheKey, mapper);
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to load plugin '{plugin}'", ex);
            return null;
        }
    }
}

public class DefaultAssemblyLoader : IAssemblyLoader
{
    public Assembly LoadFrom(string path)
    {
        // LoadFromAssemblyPath takes only absolute paths, hence GetFullPath.
        return AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(path));
    }
}
