/*
 * Runs pipeline steps as a dependency graph: a step starts once every step it depends on has
 * finished, and independent steps run concurrently. The constructor indexes steps by Id and counts
 * each step's pending dependencies. It also maps each step to the steps that wait on it, and it
 * rejects unknown dependencies and cycles. ExecuteAsync starts the steps that have no
 * dependencies, and each finished step starts the dependents it made ready.
 */
using Drarano.Core.Logger;
using CalneVia.Application.Models;
using Drarano.Core.Interfaces;

namespace CalneVia.Infrastructure.YarpIntegration;

public class DagExecutor
{
    private static readonly ILogger _logger = new Logger(typeof(DagExecutor));
    private readonly Dictionary<string, PipelineStepNode> _nodes;
    private readonly Dictionary<string, List<string>>_dependents = new();
    private readonly Dictionary<string, int> _remainingDependencies = new();
    
    public DagExecutor(IEnumerable<PipelineStepNode> nodes)
    {
        // Duplicate Ids make ToDictionary throw, so each Id must be unique.
        _nodes = nodes.ToDictionary(node => node.Id);

        // Build dependency and dependent map
        foreach (var node in nodes)
        {
            _remainingDependencies[node.Id] = node.DependsOn.Count;

            foreach (var dependency in node.DependsOn)
            {
                if (!_nodes.ContainsKey(dependency))
                        throw new InvalidOperationException($"forward {node.Id} depends on unknown forward {dependency}");

                if (!_dependents.ContainsKey(dependency))
                    _dependents[dependency] = new List<string>();

                _dependents[dependency].Add(node.Id);
            }
        }
        DetectCycles();
    }

    private void DetectCycles()
    {
        // This works on a copy, so the counts needed for execution stay intact. A node is visited
        // only after all its dependencies are visited, so nodes on or behind a cycle are never
        // reached and visitedCount falls short.
        var inDegree = new Dictionary<string, int>(_remainingDependencies);
        var queue = new Queue<string>(inDegree.Where(kv => kv.Value == 0).Select(kv => kv.Key));
        int visitedCount = 0;

        while (queue.Count > 0)
        {
            var currentNode = queue.Dequeue();
            visitedCount++;

            if (_dependents.TryGetValue(currentNode, out var dependents))
            {
                foreach (var dependent in dependents)
                {
                    inDegree[dependent]--;
                    if (inDegree[dependent] == 0)
                    {
                        queue.Enqueue(dependent);
                    }
                }
            }
        }

        if (visitedCount != _nodes.Count)
        {
            _logger.Error("Cycle detected in forward steps!.");
            throw new InvalidOperationException("Cycle detected in pipeline steps!");
        }
    }
    
    public async Task ExecuteAsync()
    {
        var tasks = new List<Task>();

        // Execute all forwards without dependencies (DependsOn == 0)
        foreach (var node in _nodes.Values.Where(n => n.DependsOn.Count == 0))
        {
            tasks.Add(ExecuteNodeAsync(node));
        }

        await Task.WhenAll(tasks);
    }

    private async Task ExecuteNodeAsync(PipelineStepNode node)
    {
        _logger.Info($"Starting forward {node.Id}");

        try
        {
            // Execute the action
            await node.Action();

            _logger.Info($"Finished forward {node.Id}");

            // Notify dependents
            if (_dependents.TryGetValue(node.Id, out var dependents))
            {
                var dependentTasks = new List<Task>();
                foreach (var dependent in dependents)
                {
                    // The decrement and the test share one lock because dependencies of the same
                    // step can finish in parallel. Only the call that reaches zero starts the
                    // step. For example, if C depends on A and B, its count starts at 2; A
                    // finishing makes it 1, and B finishing makes it 0, so B starts C.
                    bool ready;
                    lock (_remainingDependencies)
                    {
                        _remainingDependencies[dependent]--;
                        ready = _remainingDependencies[dependent] == 0;
                    }

                    // If all dependencies are resolved, start the dependent forward
                    if (ready)
                    {
                        var dependentNode = _nodes[dependent];
                        dependentTasks.Add(ExecuteNodeAsync(dependentNode)); // Recursive call
                    }
                }

                await Task.WhenAll(dependentTasks);
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"Error in forward {node.Id}: {ex.Message}");
            // Rethrowing faults the enclosing WhenAll, and the failed step's dependents are never
            // started. The counts are used up by a run and not reset.
            throw;
        }
    }
}
