/*
 * Holds per-step results keyed by name and a message defaulting to empty.
 */
using System.Text.Json.Nodes;

namespace CalneVia.Application.Models
{
    public class AggregatedResponse
    {
        public Dictionary<string, StepResult> Results { get; set; } = new();
        public string Message { get; set; } = string.Empty;
    }
}
