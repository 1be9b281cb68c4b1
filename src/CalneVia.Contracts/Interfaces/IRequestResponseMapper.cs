/*
 * Declares async, configuration-driven mapping of raw request and response bodies.
 */
using System.Threading.Tasks;
using CalneVia.Contracts.Models;

namespace CalneVia.Contracts.Interfaces;

public interface IRequestResponseMapper
{
    /// <summary>
    /// Result pairs the mapped bytes with their content type.
    /// </summary>
    Task<MappingResult> MapRequestAsync(byte[] originalRequestBody, string contentType, string mappingConfig);

    Task<MappingResult> MapResponseAsync(byte[] originalResponseBody, string contentType, string mappingConfig);
}
