/*
 * Holds an optional IAM login URL and tenant id.
 */
namespace CalneVia.Application.Models
{
    public class IAMSettings
    {
       public string? IAMLoginUrl { get; set; }
       public string? IAMTenantId { get; set; }
    }
}
