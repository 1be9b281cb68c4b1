/*
 * Maps per-service aggregation endpoints onto the route table and hands each matching request to
 * YarpForwardService. MapYarpService reads the service-model dictionary from DI. For every route
 * request and HTTP method it registers an authorized endpoint, hidden from API descriptions, whose
 * handler stores the owning service key in HttpContext.Items and calls ProcessAggregation. The
 * forward service is kept in a static field set during mapping, so HandleAggregation depends on
 * MapYarpService having run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Drarano.Core.Interfaces;
using CalneVia.Application.Models;
using CalneVia.Infrastructure.Exceptions;
using CalneVia.Infrastructure.YarpIntegration;
using Yarp.ReverseProxy.Forwarder;
using Yarp.ReverseProxy.Transforms;

namespace CalneVia.Infrastructure.Extensions;


public static class MapServiceExtensions
{

    /// <summary>
    /// Assigned by MapYarpService and read by every aggregation request. Until mapping runs it is
    /// null, and the resulting exception is caught and logged in HandleAggregation.
    /// </summary>
    private static YarpForwardService? _yarpForwardService;
    private static readonly ILoggerV2 logger =
       new Drarano.Core.Logger.Logger(typeof(MapServiceExtensions));

    /// <summary>
    /// Any exception while mapping is logged and swallowed. Endpoints mapped before the failure
    /// stay registered, the rest are skipped, and the builder is returned either way.
    /// </summary>
    public static IEndpointRouteBuilder MapYarpService(this IEndpointRouteBuilder endpoints)
    {
        try
        {
            _yarpForwardService = endpoints.ServiceProvider.GetRequiredService<YarpForwardService>();

            // Dictionary<ServiceKey, ServiceModel>
            var serviceModels = endpoints.ServiceProvider.GetRequiredService<Dictionary<string, ServiceModel>>();

            // Each dictionary key becomes the service key captured by that service's handlers;
            // only the request part of each route is used.
            foreach (var (serviceKey, serviceModel) in serviceModels)
            {
                // Collect AggregationRoutes
                var aggregationEndpoints = serviceModel.routes
                    .Select(route => route.request);

                foreach (var route in aggregationEndpoints)
                {
                    // When methods is null or empty it is replaced by GET, POST, PUT, DELETE and
                    // PATCH. This writes into the registered route model itself, so later readers
                    // of that model see the filled list.
                    var path = route.path;

                    // Check if methods is null or empty
                    if (route.methods == null || !route.methods.Any())
                    {
                        // Assign default HTTP methods
                        route.methods = new List<string> { "GET", "POST", "PUT", "DELETE", "PATCH" };
                    }

                    // Methods are upper-cased before the switch, so get maps as GET. A name
                    // outside the five, such as HEAD, only logs a warning. A listed duplicate
                    // would register two endpoints for the same path and verb.
                    foreach (var method in route.methods.Select(m => m.ToUpperInvariant()))
                    {
                        logger.Info($"Mapping aggregation endpoint: {method} {path}");

                        // Create a delegate that captures serviceKey
                        Func<HttpContext, Task> handler = async context =>
                        {
                            // The deconstructed serviceKey is a fresh variable on each foreach
                            // pass, so every endpoint keeps its own service's key.
                            await HandleAggregation(context, serviceKey);
                        };

                        // Map the endpoint based on HTTP method
                        switch (method)
                        {
                            case "GET":
                                endpoints.MapGet(path, handler)
                                    
                                    .RequireAuthorization()
                                    .ExcludeFromDescription();

                                break;

                            case "POST":
                                endpoints.MapPost(path, handler)
                                    
                                    .RequireAuthorization()
                                    .ExcludeFromDescription();

                                break;

                            case "PUT":
                                endpoints.MapPut(path, handler)
                                   
                                    .RequireAuthorization()
                                    .ExcludeFromDescription();

                                break;

                            case "DELETE":
                                endpoints.MapDelete(path, handler)
                                   
                                    .RequireAuthorization()
                                    .ExcludeFromDescription();

                                break;

                            case "PATCH":
                                // Map PATCH method manually
                                endpoints.MapMethods(path, new[] { "PATCH" }, handler)
                                    
                                    .RequireAuthorization()
                                    .ExcludeFromDescription();

                                break;

                            default:
                                logger.Warn($"Unsupported HTTP method '{method}' for path '{path}'");
                                break;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so the return below still runs.
            logger.Error("Exception while mapping YARP aggregation", ex);
        }

        return endpoints;
    }




    /// <summary>
    /// Runs for every mapped request. The service key reaches ProcessAggregation only through Items
    /// under ServiceKey, because only the context is passed. Errors are logged. If no response has
    /// started, they become a bare 500; once the response has started the status can no longer
    /// change, so only the log remains.
    /// </summary>
    public static async Task HandleAggregation(HttpContext context, string serviceKey)
    {
        try
        {
            // Set ServiceKey in context.Items
            context.Items["ServiceKey"] = serviceKey;

            // Call ProcessAggregation
            await _yarpForwardService.ProcessAggregation(context);
        }
        catch (Exception ex)
        {
            logger.Error("Unhandled error in AggregationHandler", ex);

            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = 500;
            }
        }
    }


}
