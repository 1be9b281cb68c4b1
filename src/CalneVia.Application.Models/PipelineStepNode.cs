/*
 * A named pipeline step: an async action plus DependsOn names, empty by default.
 */
namespace CalneVia.Application.Models;

public class PipelineStepNode
{
    public string Id { get; init; }
    public Func<Task> Action { get; init; }
    public List<string> DependsOn { get; init; } = new();
}
