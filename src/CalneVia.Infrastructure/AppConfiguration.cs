using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using CalneVia.Application.Interfaces;
using CalneVia.Contracts.Models;
using CalleTo.DiscoveryManager;
using Drarano.Core.Logger;
using Drarano.Core.Interfaces;

namespace CalneVia.Infrastructure;

/// <summary>
/// Only the routes-and-clusters path of this class is shown; the process's instance id and listener
/// address are built here.
/// </summary>
public class AppConfiguration : IAppConfiguration
{

    /// <summary>
    /// Static, so each constructor call replaces the configuration that every instance reads.
    /// </summary>
    private static IConfiguration? _configuration;
    private static ServiceDiscoveryManager _discoveryManager = new();
    
    private static readonly ILoggerV2 logger = new Logger(typeof(ServiceDiscoveryManager));

    public AppConfiguration(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public string GetInstanceId()
    {
        return $"{AppConstants.ServiceName}-{BitConverter.ToString((GetMainIPv4() ?? IPAddress.Loopback).GetAddressBytes())}-{GetPort()}".ToUpper();
    }

    /// <summary>
    /// Returns the Base path for Service to Service communication
    /// </summary>
    /// <returns></returns>
    public string GetBasePath()
    {
        // Get the ListenerUrl
        Uri uri = new Uri(GetListenerUrl());
        // Base path
        return uri.AbsolutePath;
    }

    /// <summary>
    /// Returns the Listener_RestUrl from the appSettings for Service to Service communication
    /// </summary>
    ///<example>
    /// Wherever {IP}, {NATIP}, {PORT} will be replaced accordingly
    /// </example>
    /// <returns></returns>
    public string GetListenerUrl()
    {
        // Get from appSettings directly
        string? listenerUrl = _configuration!.GetSection("AppSettings").GetValue<string>("Listener_RestUrl");

        // An absent or empty Listener_RestUrl yields an empty string, with no placeholder
        // replacement.
        if (string.IsNullOrEmpty(listenerUrl))
        {
            return "";
        }

        // Replace any {IP}, {NATIP} and {PORT} markers
        string ip = _discoveryManager.GetIP()!;
        logger.Info("Getting IP", new Dictionary<string, string>
        {
            { "IP", ip },
        });
        string natIp = _discoveryManager.GetNatIP()!;
        logger.Info("Getting NATIP", new Dictionary<string, string>
        {
            { "NATIP", natIp },
        });
        // Inside a container with PORT set, that variable wins; otherwise the port parsed from the
        // same URL is used.
        string port = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER")) &&
                      !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PORT"))
            ? Environment.GetEnvironmentVariable("PORT")!
            : Convert.ToString(GetPort());

        // Replace is case-sensitive and swaps every occurrence of each marker.
        return listenerUrl.Replace("{IP}", ip).Replace("{NATIP}", natIp).Replace("{PORT}", port!);
    }

    /// <summary>
    /// Returns the port of the service
    /// </summary>
    /// <returns></returns>
    public int GetPort()
    {
        var appSettingsSection = _configuration?.GetSection("AppSettings");

        // Check if the "AppSettings" section exists
        if (appSettingsSection == null || !appSettingsSection.Exists())
        {
            // Also taken when no configuration has been set yet.
            return 5000;
        }

        // Get the "Listener_RestUrl" value from the "AppSettings" section
        string? listenerRestUrl = appSettingsSection.GetValue<string>("Listener_RestUrl");

        return ExtractListenerPort(listenerRestUrl);
    }

    public static int ExtractListenerPort(string? listenerRestUrl)
    {
        if (string.IsNullOrEmpty(listenerRestUrl))
        {
            return 5000;
        }

        // Define the regex pattern to match the port number in the URL
        string pattern = @":(\d+)";
        var match = Regex.Match(listenerRestUrl, pattern, RegexOptions.None, TimeSpan.FromSeconds(1));
        if (match.Success)
        {
            // The first group in the match will be the captured port number
            return int.Parse(match.Groups[1].Value);
        }

        // Default port if not found
        return 5000;
    }

    /// <summary>
    /// Utility method to check if an IP is IPv4
    /// </summary>
    /// <param name="ipa"></param>
    /// <returns></returns>
    private static bool IsIPv4(IPAddress ipa)
    {
        return ipa.AddressFamily == AddressFamily.InterNetwork;
    }

    /// <summary>
    /// Yields the first IPv4 address of the first network interface that has an IPv4 gateway
    /// </summary>
    /// <returns></returns>
    private static IPAddress? GetMainIPv4()
    {
        // Interfaces are taken in the order the OS reports them; only gateway-bearing ones count.
        var res = NetworkInterface.GetAllNetworkInterfaces()
            .Select(ni => ni.GetIPProperties())
            .FirstOrDefault(ip => ip.GatewayAddresses.Any(ga => IsIPv4(ga.Address)));

        if (res == null)
            return null;

        return res.UnicastAddresses?
            .Where(ua => IsIPv4(ua.Address))?
            .FirstOrDefault()?.Address;
    }
}
