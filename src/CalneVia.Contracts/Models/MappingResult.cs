/*
 * Holds a mapped payload's bytes together with its content type.
 */
namespace CalneVia.Contracts.Models;

public class MappingResult
{
    public byte[] Body { get; set; } = default!;
    public string ContentType { get; set; } = default!;
}
