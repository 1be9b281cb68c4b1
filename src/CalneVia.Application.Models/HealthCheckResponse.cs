/*
 * Health status flag and optional time of the last discovery callback.
 */
using System;

namespace CalneVia.Application.Models
{
    public class HealthCheckResponse
    {
       public bool Status { get; set; }
       public DateTime? LastServiceDiscoveryCallbackTime { get; set; }
    }
}
