/*
 * Maps a service type and subtype, with protocol, minimum service version and an optional field
 * condition, to a cluster id.
 */
namespace CalneVia.Application.Models
{
    public class ClusterVersionMapping
    {
        public string? ServiceType { get; set; }
        public string? ServiceSubType { get; set; }
        public string? ClusterId { get; set; }
        public string? Protocol { get; set; }
        public int minServiceVersion { get; set; }
        public string? ConditionFieldName { get; set; }
        public string? ConditionValue { get; set; }
    }
}
