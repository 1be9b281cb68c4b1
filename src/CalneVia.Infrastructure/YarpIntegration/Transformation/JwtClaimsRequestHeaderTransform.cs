/*
 * Copies identity and role data from an authenticated user's claims onto an outgoing proxy request
 * as headers. The entry method returns early when the user is not authenticated or has no claims.
 * Otherwise it materialises the claims once and hands that list to three helpers in a fixed order:
 * basic identity, realm roles, then client roles. Each helper reads the list independently, so
 * they share no state beyond the request they add headers to.
 */
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Drarano.Core.Interfaces;
using ILogger = Drarano.Core.Interfaces.ILogger;

namespace CalneVia.Infrastructure.YarpIntegration.Transformation
{
	public static class JwtClaimsRequestHeaderTransform
	{
		private static readonly ILogger _logger = new Drarano.Core.Logger.Logger(typeof(JwtClaimsRequestHeaderTransform));

		/// <summary>
		/// Does no asynchronous work and finishes by awaiting an already completed task; any
		/// exception that escapes a helper is logged here and never reaches the caller.
		/// </summary>
		public static async Task AddJwtClaimsToRequestHeaders(HttpContext stepContext, HttpRequestMessage proxyRequest)
		{
			if (stepContext?.User?.Identity?.IsAuthenticated != true)
			{
				_logger.Debug("User not authenticated. Skipping JWT claim header transformation.");
				return;
			}

			// A single list lets each helper enumerate the claims again without re-querying the
			// principal.
			var claims = stepContext.User.Claims?.ToList();
			if (claims == null || claims.Count == 0)
			{
				_logger.Warn("No claims found for authenticated user. Headers will not be enriched.");
				return;
			}

			_logger.Info($"Processing {claims.Count} claim'");

			try
			{
				AddBasicIdentityInfo(claims, proxyRequest);
				AddRealmRoles(claims, proxyRequest);
				// The order matters only when a helper throws something other than a
				// JsonException: that skips the helpers after it, so a failure while reading realm
				// roles would leave X-Permissions unset.
				AddClientRoles(claims, proxyRequest);

				_logger.Debug("Successfully added JWT claim headers to proxy request.");
			}
			catch (Exception ex)
			{
				_logger.Error("Error while adding JWT claims to headers: " + ex.Message, ex);
			}

			await Task.CompletedTask;
		}

		private static void AddBasicIdentityInfo(List<Claim> claims, HttpRequestMessage proxyRequest)
		{
			try
			{
				// Takes the first claim whose type is either name, in claim order; the same lookup
				// is repeated when client roles are read.
				var clientId = claims.FirstOrDefault(c => c.Type == "azp" || c.Type == "clientId")?.Value;
				var preferredUsername = claims.FirstOrDefault(c => c.Type == "preferred_username")?.Value;

				if (!string.IsNullOrEmpty(clientId))
				{
					proxyRequest.Headers.TryAddWithoutValidation("X-Client-Id", clientId);
					_logger.Debug($"Added X-Client-Id header with value '{clientId}'.");
				}

				if (!string.IsNullOrEmpty(preferredUsername))
				{
					proxyRequest.Headers.TryAddWithoutValidation("X-Username", preferredUsername);
					// Prefix match ignores case, so "Service-Account-x" is also classed as
					// "service-account".
					var authType = preferredUsername.StartsWith("service-account-", StringComparison.OrdinalIgnoreCase)
						? "service-account"
						: "user";

					proxyRequest.Headers.TryAddWithoutValidation("X-Auth-Type", authType);
					_logger.Debug($"Added X-Username='{preferredUsername}', X-Auth-Type='{authType}'.");
				}
				else
				{
					_logger.Warn("No preferred_username claim found.");
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Failed to add basic identity info: " + ex.Message, ex);
			}
		}

		private static void AddRealmRoles(List<Claim> claims, HttpRequestMessage proxyRequest)
		{
			var realmRoles = new List<string>();

			foreach (var claim in claims.Where(c => c.Type == "realm_access"))
			{
				try
				{
					// Any other key whose value is not a string array makes deserialisation throw,
					// and the whole claim is then skipped.
					var realmAccess = JsonSerializer.Deserialize<Dictionary<string, string[]>>(claim.Value);
					if (realmAccess != null && realmAccess.TryGetValue("roles", out var roles))
					{
						realmRoles.AddRange(roles);
						_logger.Debug($"Extracted {roles.Length} realm roles from realm_access claim.");
					}
				}
				catch (JsonException ex)
				{
					_logger.Warn("Malformed realm_access claim skipped: " + ex.Message);
				}
			}

			if (realmRoles.Any())
			{
				// Roles from every realm_access claim are merged and deduplicated in first-seen
				// order, e.g. ["a","b"] and ["b","c"] become "a,b,c".
				var combinedRoles = string.Join(",", realmRoles.Distinct());
				proxyRequest.Headers.TryAddWithoutValidation("X-Roles", combinedRoles);
				_logger.Debug($"Added X-Roles header with {realmRoles.Count} unique realm roles.");
			}
			else
			{
				_logger.Info("No realm roles found in JWT claims.");
			}
		}

		private static void AddClientRoles(List<Claim> claims, HttpRequestMessage proxyRequest)
		{
			var clientId = claims.FirstOrDefault(c => c.Type == "azp" || c.Type == "clientId")?.Value;
			if (string.IsNullOrEmpty(clientId))
			{
				_logger.Warn("ClientId not found in claims. Skipping client roles extraction.");
				return;
			}

			var permissions = new List<string>();

			foreach (var claim in claims.Where(c => c.Type == "resource_access"))
			{
				try
				{
					// Expects a client-keyed map, e.g. {"app":{"roles":["r1"]}}, which yields r1
					// when the client id is "app"; entries for other clients are ignored.
					var resourceAccess = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string[]>>>(claim.Value);

					if (resourceAccess != null &&
						resourceAccess.TryGetValue(clientId, out var clientAccess) &&
						clientAccess.TryGetValue("roles", out var roles))
					{
						permissions.AddRange(roles);
						_logger.Debug($"Extracted {roles.Length} client roles for clientId '{clientId}'.");
					}
				}
				catch (JsonException ex)
				{
					_logger.Warn("Malformed resource_access claim skipped: " + ex.Message);
				}
			}

			if (permissions.Any())
			{
				var combinedPermissions = string.Join(",", permissions.Distinct());
				proxyRequest.Headers.TryAddWithoutValidation("X-Permissions", combinedPermissions);
				_logger.Debug($"Added X-Permissions header with {permissions.Count} unique client roles.");
			}
			else
			{
				_logger.Info($"No client roles found for clientId '{clientId}'.");
			}
		}
	}
}
