/*
 * Keeps the last-fired time for each job key. The times are loaded once from .scheduler-state.json
 * in the data directory and the whole file is rewritten on each MarkFired. A missing, unreadable
 * or malformed file starts an empty map.
 */
using Newtonsoft.Json;
using OutputBooksCommon;

namespace OutputBooksSchedulerService;

public class SchedulerState
{
    private readonly string                          _path;
    private readonly AppLogger                       _logger;
    private readonly Dictionary<string, DateTime>    _lastFired;
    private readonly object                          _lock = new();

    public SchedulerState(AppLogger logger)
    {
        _logger     = logger;
        _path       = Path.Combine(AppPaths.DataDir, ".scheduler-state.json");
        _lastFired  = Load();
    }

    public DateTime GetLastFired(string key)
    {
        lock (_lock)
        {
            // A key that has never fired returns DateTime.MinValue.
            return _lastFired.TryGetValue(key, out var dt) ? dt : DateTime.MinValue;
        }
    }

    public void MarkFired(string key, DateTime when)
    {
        lock (_lock)
        {
            _lastFired[key] = when;
            // The file is written inside the lock, so concurrent marks can't interleave writes. A
            // save failure is only logged, and the in-memory value stays updated.
            Save();
        }
    }

    private Dictionary<string, DateTime> Load()
    {
        try
        {
            if (!File.Exists(_path))
                return new Dictionary<string, DateTime>();
            var text = File.ReadAllText(_path);
            // A file containing JSON null deserializes to null, so it falls back to an empty map.
            return JsonConvert.DeserializeObject<Dictionary<string, DateTime>>(text)
                ?? new Dictionary<string, DateTime>();
        }
        catch (Exception ex)
        {
            _logger.LogError($"Failed to load scheduler state from {_path}; starting fresh", ex);
            return new Dictionary<string, DateTime>();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonConvert.SerializeObject(_lastFired, Formatting.Indented));
        }
        catch (Exception ex)
        {
            _logger.LogError($"Failed to save scheduler state to {_path}", ex);
        }
    }
}
