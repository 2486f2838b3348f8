/*
 * Holds the live state of one bootloader job so that worker code can record phase, progress, log
 * lines and outcome while other code reads it. Every setter and ToJson take the same lock, so a
 * JSON snapshot never mixes fields from half-applied updates. Reset, SetRunning, SetBootReady,
 * SetProgress, AddLog and Complete are the only ways to change state.
 */
using System.Text.Json;

namespace Navigator_Server_v._1._0.Bootloader;

public sealed class BootloaderJobState
{
    /// <summary>
    /// Guards all writes and the log list; plain property getters read without it, so only ToJson
    /// and Log give a consistent view.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<string> _log = new();

    public bool Running { get; private set; }
    public bool BootReady { get; private set; }
    public string Phase { get; private set; } = "";
    public int Progress { get; private set; }
    public int Total { get; private set; }
    public string Message { get; private set; } = "";
    public string? Error { get; private set; }
    public bool Success { get; private set; }
    public byte? ControllerId { get; private set; }
    public IReadOnlyList<string> Log
    {
        get
        {
            // Returns a copy so callers can enumerate it while AddLog keeps appending.
            lock (_lock)
                return _log.ToList();
        }
    }

    public void Reset(bool keepLog = false)
    {
        lock (_lock)
        {
            Running = false;
            BootReady = false;
            Phase = "";
            Progress = 0;
            Total = 0;
            Message = "";
            Error = null;
            Success = false;
            ControllerId = null;
            // With keepLog the earlier lines survive while every other field returns to its
            // initial value.
            if (!keepLog)
                _log.Clear();
        }
    }

    public void SetRunning(string phase, string message)
    {
        lock (_lock)
        {
            Running = true;
            Phase = phase;
            Message = message;
            Error = null;
            Success = false;
        }
    }

    public void SetBootReady(bool ready, byte? controllerId = null)
    {
        lock (_lock)
        {
            BootReady = ready;
            // A null controllerId leaves the stored ControllerId unchanged rather than clearing
            // it.
            if (controllerId.HasValue)
                ControllerId = controllerId;
        }
    }

    public void SetProgress(int progress, int total, string message)
    {
        lock (_lock)
        {
            Progress = progress;
            Total = total;
            Message = message;
        }
    }

    public void AddLog(string line)
    {
        lock (_lock)
        {
            _log.Add(line);
            // Caps the log at 200 lines by dropping the oldest, so the 201st add removes the first
            // line.
            if (_log.Count > 200)
                _log.RemoveAt(0);
        }
        // Written outside the lock so console output does not hold up other updates.
        Console.WriteLine($"[Bootloader] {line}");
    }

    public void Complete(bool success, string message, string? error = null, bool keepBootReady = false)
    {
        lock (_lock)
        {
            Running = false;
            Success = success;
            Message = message;
            Error = error;
            // Unless keepBootReady is set, BootReady is cleared on failure and on a success whose
            // message contains the given word (case-insensitive); other successes leave it
            // unchanged.
            if (!keepBootReady && !success)
                BootReady = false;
            if (success && !keepBootReady && message.Contains("запущен", StringComparison.OrdinalIgnoreCase))
                BootReady = false;
        }
    }

    public string ToJson()
    {
        lock (_lock)
        {
            return JsonSerializer.Serialize(new
            {
                running = Running,
                bootReady = BootReady,
                phase = Phase,
                progress = Progress,
                total = Total,
                message = Message,
                error = Error,
                success = Success,
                controllerId = ControllerId?.ToString("X2"),
                log = _log.ToArray()
            });
        }
    }
}
