/*
 * Queue and result data for sync runs. SyncEntityResult holds created, updated and skipped counts,
 * and SyncRunReport keeps one running total per entity type.
 */
namespace Zenvitor.SyncAgent.Models;

public sealed class SyncQueueItem
{
    public long QueueId { get; init; }
    public string QueueUuid { get; init; } = string.Empty;
    public string CompanyId { get; init; } = string.Empty;
    public string EntityType { get; init; } = string.Empty;
    public string EventType { get; init; } = string.Empty;
    public string Direction { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the properties above, these four have no default and stay null unless set in an
    /// initializer.
    /// </summary>
    public string LocalTable { get; init; }
    public string LocalId { get; init; }
    public string RemoteTable { get; init; }
    public string RemoteId { get; init; }
    public byte Priority { get; init; }
    public int Attempts { get; init; }
}

public sealed record QueueSummaryRow(
    string Direction,
    string EntityType,
    string Status,
    long Total
);

public sealed record SyncEntityResult(
    int Created,
    int Updated,
    int Skipped
)
{
    /// <summary>
    /// A shared all-zero result, usable as the starting value when accumulating with Add.
    /// </summary>
    public static SyncEntityResult Empty { get; } = new(0, 0, 0);

    public SyncEntityResult Add(SyncEntityResult other)
    {
        // Returns a new record and leaves both operands unchanged; for example, (1,2,0) plus
        // (3,0,1) gives (4,2,1).
        return new SyncEntityResult(Created + other.Created, Updated + other.Updated, Skipped + other.Skipped);
    }
}

public sealed class SyncRunReport
{
    /// <summary>
    /// Keys compare case-insensitively, so "Reservation" and "reservation" add into one entry.
    /// </summary>
    private readonly Dictionary<string, SyncEntityResult> _results = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, SyncEntityResult> Results => _results;

    public void Add(string entityType, SyncEntityResult result)
    {
        // An existing entry is replaced by its sum with the new result, so each call adds to the
        // running total.
        if (_results.TryGetValue(entityType, out var existing))
        {
            _results[entityType] = existing.Add(result);
            return;
        }

        _results[entityType] = result;
    }
}
