/*
 * Serves an anonymous GET health probe that always reports Status true, along with the last
 * service discovery callback time read from the injected shared state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using CalneVia.Application.Interfaces;
using CalneVia.Application.Models;

namespace CalneVia.WebApi.Controllers;

[ApiController]
[Route("[controller]")]
public class HealthCheckController : ControllerBase
{
    private readonly IServiceDiscoveryState _state;

    public HealthCheckController(IServiceDiscoveryState state)
    {
        _state = state;
    }

    /// <summary>
    /// Anonymous access lets probes without credentials still get a response.
    /// </summary>
    [AllowAnonymous]
    [HttpGet]
    [ProducesResponseType(typeof(HealthCheckResponse), 200)]
    public IActionResult Get()
    {
        var response = new HealthCheckResponse
        {
            Status = true,
            LastServiceDiscoveryCallbackTime = _state.LastCallbackTime
        };

        return Ok(response);
    }
}
