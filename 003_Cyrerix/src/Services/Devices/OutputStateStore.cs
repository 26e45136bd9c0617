using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;

namespace Cyrerix.Services.Devices;

/// <summary>
/// The last known state of each output: its value and its attributes. Kept in memory, and
/// read from the sensor's row the first time an output is asked about.
/// </summary>
public sealed class OutputStateStore(IDbContextFactory<ApplicationDbContext> dbFactory)
{
    /// <summary>An output's value, its attributes, and when they were last reported.</summary>
    public sealed record State(double? Value, JsonObject Attributes, DateTime? At)
    {
        /// <summary>The text of one attribute, or null when it is not set.</summary>
        public string? Attribute(string key) => Attributes[key]?.ToString();
    }

    private readonly ConcurrentDictionary<int, State> _states = new();

    public async Task<State> GetAsync(int sensorId)
    {
        if (_states.TryGetValue(sensorId, out var state))
            return state;

        await using var db = await dbFactory.CreateDbContextAsync();
        var row = await db.Sensors.AsNoTracking()
            .Where(s => s.Id == sensorId)
            .Select(s => new { s.CurrentValue, s.StateJson, s.StateUpdatedAt })
            .FirstOrDefaultAsync();
        state = new State(row?.CurrentValue, ParseObject(row?.StateJson), row?.StateUpdatedAt);
        // A state set while the row was read is newer, and wins.
        return _states.GetOrAdd(sensorId, state);
    }

    public void Set(int sensorId, State state) => _states[sensorId] = state;

    /// <summary>The stored attributes; empty when there are none or they cannot be read.</summary>
    public static JsonObject ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new JsonObject();
        try
        {
            return JsonNode.Parse(json) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }
}
