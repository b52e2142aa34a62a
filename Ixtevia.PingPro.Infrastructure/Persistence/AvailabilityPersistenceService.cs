using System.Text.Json;
using System.Threading.Channels;
using Ixtevia.PingPro.Core.Abstractions;
using Ixtevia.PingPro.Core.Domain;

namespace Ixtevia.PingPro.Infrastructure.Persistence;

/// <summary>
/// Writes outage events off the monitoring thread, one at a time in the order received. An event
/// the database refuses is kept as a file in the pending folder and retried before any later
/// event, also after a restart, so a busy or failing database loses no history.
/// </summary>
public sealed class AvailabilityPersistenceService : IAsyncDisposable
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

    private readonly IEventRepository _repository;
    private readonly Action<Exception> _onError;
    private readonly string _pendingDirectory;
    private readonly Channel<AvailabilityEvent> _queue = Channel.CreateUnbounded<AvailabilityEvent>(new() { SingleReader = true });
    // Touched only by the writer task; the file path is null when the event could not be saved.
    private readonly Queue<(AvailabilityEvent Event, string? File)> _pending = new();
    private readonly CancellationTokenSource _stopping = new();
    private readonly Task _writer;
    private long _nextFile;
    private int _waiting;

    public AvailabilityPersistenceService(IEventRepository repository, Action<Exception> onError, string pendingDirectory)
    {
        _repository = repository;
        _onError = onError;
        _pendingDirectory = pendingDirectory;
        _writer = Task.Run(RunAsync);
    }

    /// <summary>True while any event waits for the database.</summary>
    public bool StorageDelayed => Volatile.Read(ref _waiting) > 0;

    public void Enqueue(AvailabilityEvent entry) => _queue.Writer.TryWrite(entry);

    /// <summary>
    /// Writes what is queued, giving waiting events one last try; what still fails stays in the
    /// pending folder for the next start.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _queue.Writer.TryComplete();
        await _stopping.CancelAsync();
        await _writer;
        _stopping.Dispose();
    }

    private async Task RunAsync()
    {
        // A folder that cannot be listed is reported; new events are still written.
        Attempt(LoadPendingFiles);
        var reader = _queue.Reader;
        while (true)
        {
            if (_pending.Count == 0)
            {
                if (!await reader.WaitToReadAsync()) return;
                reader.TryRead(out var entry);
                if (await TryWriteAsync(entry!)) continue;
                Keep(entry!);
            }
            else
            {
                // Everything still in the channel arrived after the waiting events, so the order holds.
                var (head, file) = _pending.Peek();
                if (await TryWriteAsync(head))
                {
                    _pending.Dequeue();
                    Interlocked.Decrement(ref _waiting);
                    if (file is not null) Attempt(() => File.Delete(file));
                    continue;
                }
            }
            // Later events queue behind the waiting ones, on disk, so a crash during the wait loses none.
            while (reader.TryRead(out var later)) Keep(later);
            if (_stopping.IsCancellationRequested) return;
            // Retrying at once would only fail again; disposal cuts the wait short.
            try { await Task.Delay(RetryDelay, _stopping.Token); }
            catch (OperationCanceledException) { }
        }
    }

    private async Task<bool> TryWriteAsync(AvailabilityEvent entry)
    {
        try
        {
            await _repository.AppendAsync(entry);
            return true;
        }
        catch (Exception exception)
        {
            _onError(exception);
            return false;
        }
    }

    /// <summary>
    /// Files are named by a growing number, so their names sort in arrival order across restarts.
    /// </summary>
    private void Keep(AvailabilityEvent entry)
    {
        var file = Path.Combine(_pendingDirectory, $"{_nextFile++:D19}.json");
        // If even the file cannot be written, the event still waits in memory for this run.
        var saved = Attempt(() =>
        {
            Directory.CreateDirectory(_pendingDirectory);
            File.WriteAllText(file, JsonSerializer.Serialize(entry));
        });
        _pending.Enqueue((entry, saved ? file : null));
        Interlocked.Increment(ref _waiting);
    }

    private void LoadPendingFiles()
    {
        if (!Directory.Exists(_pendingDirectory)) return;
        foreach (var file in Directory.GetFiles(_pendingDirectory, "*.json").Order(StringComparer.Ordinal))
        {
            if (long.TryParse(Path.GetFileNameWithoutExtension(file), out var number)) _nextFile = Math.Max(_nextFile, number + 1);
            // A file cut short by a crash is reported and left in the folder rather than blocking the rest.
            AvailabilityEvent? entry = null;
            if (!Attempt(() => entry = JsonSerializer.Deserialize<AvailabilityEvent>(File.ReadAllText(file)))) continue;
            _pending.Enqueue((entry!, file));
            Interlocked.Increment(ref _waiting);
        }
    }

    private bool Attempt(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception exception)
        {
            _onError(exception);
            return false;
        }
    }
}
