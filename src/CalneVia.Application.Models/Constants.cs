/*
 * Shared constants: relative config directories, the schema file path, and key names listed as
 * sensitive. ServicePath and AggregationPath hold the same directory.
 */
namespace CalneVia.Application;
public static class Constants
{
    public const string ServicePath = "./config/solution/services";
    public const string ApiDocsPath = "./config/solution/api-docs";
    public const string AggregationPath = "./config/solution/services";
    public const string SchemaPath = "./configschema.json";
    public static readonly string[] SensitiveKeys = new string[]
{
    "password","token","authorization","cookie","set-cookie","apiKey","key","secret","email","access_token","refresh_token"
};
}
