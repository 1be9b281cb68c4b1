namespace CalneVia.Infrastructure.Utility;

/// <summary>
/// Values of the current request (or async flow), such as its correlation id.
/// </summary>
public static class ContextManager
{
    private static readonly AsyncLocal<Dictionary<string, object?>> Values = new();

    public static T? Get<T>(string key)
    {
        return Values.Value != null && Values.Value.TryGetValue(key, out var value) && value is T typed ? typed : default;
    }

    /// <summary>
    /// Sets a copy, so a flow never changes the values that another flow inherited.
    /// </summary>
    public static void Set(string key, object? value)
    {
        Values.Value = new Dictionary<string, object?>(Values.Value ?? new Dictionary<string, object?>()) { [key] = value };
    }
}
