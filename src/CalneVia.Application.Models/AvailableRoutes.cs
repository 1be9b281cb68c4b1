/*
 * Route option with a minimum product version, service type and subtype, protocol, and a condition
 * on a named field.
 */
namespace CalneVia.Application.Models
{
    public class AvailableRoutes
    {
        public int MinProductVersion { get; set; }
        public string? ServiceType { get; set; }
        public string? ServiceSubType { get; set; }
        public string? Protocol { get; set; }
        public string? ConditionFieldName { get; set; }
        public string? Condition { get; set; }

    }
}
