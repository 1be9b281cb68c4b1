/*
 * Checks every JSON file in a config folder against one JSON schema using Newtonsoft's JSchema.
 * ValidateServiceConfigurations loads the schema, lists the folder's .json files and passes each
 * file's text to ValidateJson. ValidateJson collects all schema errors with their paths. Each
 * failing file is logged with its errors. The overall result is false if any file fails, or if the
 * schema file or folder is missing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using Drarano.Core.Interfaces;
using Drarano.Core.Logger;

namespace CalneVia.Infrastructure.YarpIntegration.Helper;

public static class JsonSchemaValidator
{
    static readonly ILogger logger = new Logger(typeof(JsonSchemaValidator));
    public static bool ValidateServiceConfigurations(string filepath, string schemapath)
    {
        // Validate file existence

        if (!File.Exists(schemapath))
        {
            logger.Error($"Schema file not found: {schemapath}");
            return false;
        }

        var schemaContent = File.ReadAllText(schemapath);
        var schemaJson = JSchema.Parse(schemaContent);


        if (!Directory.Exists(filepath))
        {
            logger.Error($"Config folder not found: {filepath}");
            return false;
        }

        var allValid = true;
        // Only .json files directly in the folder are listed, not those in subfolders; an empty
        // folder leaves allValid true.
        var jsonFiles = Directory.GetFiles(filepath, "*.json");

        foreach (var file in jsonFiles)
        {
            var json = File.ReadAllText(file);

            if (!ValidateJson(json, schemaJson, out var errorMessages))
            {
                logger.Info($"Validating configuration file {file}");
                allValid = false;
                logger.Error($"Validation failed for '{file}':");
                foreach (var error in errorMessages) logger.Error($"  - {error}");
            }
            else
            {
                logger.Info($" Validation successful for file: {file}");
            }
        }

        return allValid;
    }

    /// <summary>
    ///     Validates the given JSON string against the provided schema string.
    /// </summary>
    /// <param name="json">The JSON to be validated</param>
    /// <param name="schemaJson">The schema to validate against</param>
    /// <param name="errorMessages">Detailed error messages if validation fails</param>
    /// <returns>True if JSON is valid; otherwise, false.</returns>
    public static bool ValidateJson(string json, JSchema schemaJson, out IList<string> errorMessages)
    {
        var errors = new List<string>();

        try
        {
            // JObject.Parse needs an object at the root, so a root array or malformed text throws
            // and is reported by the catch as a single "Exception:" message.
            var parsedJson = JObject.Parse(json);

            // The callback form records every violation instead of stopping at the first one.
            parsedJson.Validate(schemaJson, (_, args) =>
            {
                // An empty path means the error applies to the whole document.
                var path = string.IsNullOrEmpty(args.Path) ? "(root)" : args.Path;
                errors.Add($"Path: {path}, Error: {args.Message}");
            });

            errorMessages = errors;
            return errors.Count == 0;
        }
        catch (Exception ex)
        {
            errorMessages = new List<string> { $"Exception: {ex.Message}" };
            return false;
        }
    }
}
