/*
 * String constants for a tenant file name and for the environment keys that name the tenant, log
 * path and instance.
 */
namespace Drarano.Core.Utils
{
    public class Constants
    {
        public const string TenantFileName = ".env";
        public const string TenantKey = "WELVETIX_TENANT";
        public const string LogPathKey = "WELVETIX_LOGPATH";
        public const string IntstanceName = "WELVETIX_INSTANCE_NAME";
    }
}
