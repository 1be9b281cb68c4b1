/*
 * Registers JWT bearer authentication against an IAM realm, plus default authorization, after
 * checking that the settings name both a login URL and a tenant. AddExtendedAuthentication calls
 * ValidateIAMConfig first and throws before touching the service collection if the check fails.
 * The bearer handler's message hook takes a token from the query string or a cookie when the
 * request has no Authorization header, so such requests can still authenticate.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using CalneVia.Application.Models;

namespace CalneVia.Infrastructure.Extensions;

public static class AuthenticationExtensions
{
    /// <summary>
    /// One name serves as both the query-string key for hub tokens and the cookie name.
    /// </summary>
    private const string AccessTokenCookieName = "access_token";

    /// <summary>
    /// The method contains no awaits, so the returned task is already complete when it returns and
    /// carries the same collection.
    /// </summary>
    public static async Task<IServiceCollection> AddExtendedAuthentication(this IServiceCollection services, IAMSettings iamsettings)
    {
        if (!ValidateIAMConfig(iamsettings))
        {
            throw new InvalidOperationException("IAM Configuration is Invalid!");
        }

        services.AddAuthentication(options =>
        {
            options.DefaultAuthenticateScheme = "Bearer";
            options.DefaultChallengeScheme = "Bearer";
        }).AddJwtBearer(options =>
        {
            // Authority is the login URL followed by /realms/ and the tenant, e.g. login URL L and
            // tenant t give L/realms/t. The handler reads issuer and signing-key metadata from
            // there, and RequireHttpsMetadata rejects a non-HTTPS authority.
            options.Authority = $"{iamsettings.IAMLoginUrl}/realms/{iamsettings.IAMTenantId}";
            options.RequireHttpsMetadata = true;
            options.SaveToken = true;


            options.TokenValidationParameters = new TokenValidationParameters
            {
                // Ensures that the token is signed with the correct key
                ValidateIssuerSigningKey = true,

                // Validates the issuer (e.g., your authentication server)
                ValidateIssuer = true,

                // Optionally validate the audience if your tokens contain audience information
                ValidateAudience = false,

                // Ensures that the token has not expired
                ValidateLifetime = true,

                // Allows no clock skew when checking expiry
                ClockSkew = TimeSpan.Zero
            };

            // A non-empty Authorization header makes the hook return without setting
            // context.Token, so the handler reads the header itself and query or cookie tokens are
            // ignored.
            options.Events = new JwtBearerEvents
            {
                OnMessageReceived = context =>
                {
                    // Skip if there's an Authorization header
                    if (!string.IsNullOrEmpty(context.HttpContext.Request.Headers["Authorization"].ToString()))
                        return Task.CompletedTask;

                    var request = context.HttpContext.Request;
                    var requestPath = request.Path;

                    // Extract from query parameter (used by SignalR)
                    var tokenFromQuery = request.Query[AccessTokenCookieName];

                    // A path counts as a hub request if it starts with the /hubs segment, or
                    // contains /signalr, /negotiate or /ws anywhere, ignoring case. Because
                    // Contains matches substrings, /api/wsdata also qualifies.
                    var isSignalRRequest = requestPath.HasValue &&
                                           (requestPath.StartsWithSegments("/hubs") ||
                                            requestPath.Value.Contains("/signalr", StringComparison.OrdinalIgnoreCase) ||
                                            requestPath.Value.Contains("/negotiate", StringComparison.OrdinalIgnoreCase) ||
                                            requestPath.Value.Contains("/ws", StringComparison.OrdinalIgnoreCase));

                    // Only allow query token if it's a SignalR request
                    var tokenFromCookie = request.Cookies[AccessTokenCookieName];
                    // The query token wins only on hub paths. Otherwise, or when it is empty, the
                    // cookie is tried. With neither present, Token stays unset and the request
                    // proceeds unauthenticated.
                    if (!string.IsNullOrEmpty(tokenFromQuery) && isSignalRRequest)
                    {
                        context.Token = tokenFromQuery;
                    }
                    else if (!string.IsNullOrEmpty(tokenFromCookie))
                    {
                        context.Token = tokenFromCookie;
                    }

                    return Task.CompletedTask;
                }
            };

        });

        services.AddAuthorization();

        return services;
    }

    /// <summary>
    /// Returns false for null settings or for a null or empty login URL or tenant id. Any non-empty
    /// strings pass, with no format check.
    /// </summary>
    public static bool ValidateIAMConfig(IAMSettings? iamsettings)
    {
        if (iamsettings == null)
            return false;

        if (string.IsNullOrEmpty(iamsettings.IAMLoginUrl)
            || string.IsNullOrEmpty(iamsettings.IAMTenantId))
            return false;

        return true;
    }


}
