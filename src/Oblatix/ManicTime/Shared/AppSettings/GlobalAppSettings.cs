using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The server settings file, with the scoped settings (Global, User:N) that updaters commit laid
/// over it. Scoped settings live in one JSON file in the data folder.
/// </summary>
public class GlobalAppSettings
{
    /// <summary>
    /// This is read only once, in the constructor. Later edits to the settings file are not picked
    /// up.
    /// </summary>
    private readonly JObject _serverSettings;
    /// <summary>
    /// One permit: it is taken in GetUpdaterAsync and returned only by the updater's Dispose.
    /// </summary>
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();
    /// <summary>
    /// This stays null until first use. It is read and written only under lock(_subscribers).
    /// </summary>
    private Dictionary<string, JObject>? _scopes;

    public GlobalAppSettings(string settingsFilePath)
    {
        SettingsFilePath = Path.GetFullPath(settingsFilePath);
        // A missing file gives empty settings. A file that is not valid JSON makes the constructor
        // throw.
        _serverSettings = File.Exists(SettingsFilePath) ? JObject.Parse(File.ReadAllText(SettingsFilePath)) : new JObject();
    }

    public string SettingsFilePath { get; }

    public IGlobalAppSettingsSnapshot GetSnapshot() => GetSnapshot(null, false);

    /// <summary>
    /// One settings source serves here, so the source selector and the flag change nothing.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(Func<(IDynamicSettingsSource, IReadOnlyDictionary<SettingsScope, DynamicSettings>)[], IReadOnlyDictionary<SettingsScope, DynamicSettings>[]>? selectSources, bool refresh) =>
        GetSnapshotForGlobalScope(selectSources, refresh);

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(Func<(IDynamicSettingsSource, IReadOnlyDictionary<SettingsScope, DynamicSettings>)[], IReadOnlyDictionary<SettingsScope, DynamicSettings>[]>? selectSources, bool refresh)
    {
        lock (_subscribers)
        {
            // The clone keeps the merge from altering the server settings. It also keeps each
            // snapshot apart from later commits.
            var merged = (JObject)_serverSettings.DeepClone();
            if (GetScopes().TryGetValue(SettingsScope.Global.ToString(), out var global))
                merged.Merge(global, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            return new Snapshot(merged);
        }
    }

    public Task<GlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken) =>
        GetUpdaterAsync([SettingsScope.Global], cancellationToken);

    public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) =>
        GetUpdaterForGlobalScopeAsync(cancellationToken);

    /// <summary>
    /// One updater at a time: the next waits until the current one is disposed.
    /// </summary>
    public async Task<GlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, CancellationToken cancellationToken = default)
    {
        await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        lock (_subscribers)
        {
            // Exactly one scope is accepted, because Single throws on any other count.
            var key = scopes.Single().ToString();
            // The updater edits a copy, so nothing is visible to readers before CommitAsync.
            var values = GetScopes().TryGetValue(key, out var current) ? (JObject)current.DeepClone() : new JObject();
            return new GlobalAppSettingsUpdater(this, key, values);
        }
    }

    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
    {
        lock (_subscribers)
            _subscribers.Add(onChanged);
        // Disposing more than once is harmless, because List.Remove then simply finds nothing.
        return new Subscription(() =>
        {
            lock (_subscribers)
                _subscribers.Remove(onChanged);
        });
    }

    internal async Task CommitAsync(string scope, JObject values, CancellationToken cancellationToken)
    {
        Action<IGlobalAppSettingsSnapshot>[] subscribers;
        lock (_subscribers)
        {
            var scopes = GetScopes();
            // A clone is stored, so later Set calls on the same updater do not change committed
            // values until they are committed again.
            scopes[scope] = (JObject)values.DeepClone();
            // The subscribers are copied under the lock, so the callbacks run outside it and may
            // subscribe or unsubscribe.
            subscribers = _subscribers.ToArray();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ScopesFilePath)!);
        // The whole scopes dictionary is written on every commit, whichever scope changed.
        await File.WriteAllTextAsync(ScopesFilePath, JsonConvert.SerializeObject(_scopes, Formatting.Indented), cancellationToken).ConfigureAwait(false);

        // Every commit notifies the subscribers, whatever its scope, but the snapshot merges in
        // only the Global scope.
        var snapshot = GetSnapshot();
        foreach (var subscriber in subscribers)
            subscriber(snapshot);
    }

    internal void ReleaseUpdater() => _updateLock.Release();

    /// <summary>
    /// The data folder is read from a snapshot of the settings file alone. A Global scope value
    /// therefore cannot move this file.
    /// </summary>
    private string ScopesFilePath => Path.Combine(new Snapshot(_serverSettings).DataDir(), "Settings.json");

    /// <summary>
    /// The file is loaded on first use and then kept in memory. Later edits to the file are not
    /// seen.
    /// </summary>
    private Dictionary<string, JObject> GetScopes() =>
        _scopes ??= File.Exists(ScopesFilePath)
            ? JsonConvert.DeserializeObject<Dictionary<string, JObject>>(File.ReadAllText(ScopesFilePath))!
            : new Dictionary<string, JObject>();

    private sealed class Snapshot : IGlobalAppSettingsSnapshot
    {
        private readonly JObject _values;

        public Snapshot(JObject values)
        {
            _values = values;
        }

        public T Get<T>(string key)
        {
            var token = _values.SelectToken(key);
            return token == null || token.Type == JTokenType.Null ? default! : token.ToObject<T>()!;
        }
    }

    private sealed class Subscription : IDisposable
    {
        private readonly Action _dispose;

        public Subscription(Action dispose)
        {
            _dispose = dispose;
        }

        public void Dispose() => _dispose();
    }
}

public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// A dotted key reads nested values; a missing key gives the type's default.
    /// </summary>
    T Get<T>(string key);
}

/// <summary>
/// Changes to one settings scope; they take effect on CommitAsync, and Dispose lets the next
/// updater in.
/// </summary>
public sealed class GlobalAppSettingsUpdater : IGlobalAppSettingsUpdater
{
    private readonly GlobalAppSettings _owner;
    private readonly string _scope;
    private readonly JObject _values;
    private bool _disposed;

    internal GlobalAppSettingsUpdater(GlobalAppSettings owner, string scope, JObject values)
    {
        _owner = owner;
        _scope = scope;
        _values = values;
    }

    public T Get<T>(string key)
    {
        var token = _values.SelectToken(key);
        return token == null || token.Type == JTokenType.Null ? default! : token.ToObject<T>()!;
    }

    public void Set(string key, object? value)
    {
        // Missing or non-object parts along a dotted key become empty objects. For example,
        // Set("Mail.Port", 25) on {} gives {"Mail":{"Port":25}}.
        var parts = key.Split('.');
        var parent = _values;
        foreach (var part in parts[..^1])
        {
            if (parent[part] is not JObject child)
                parent[part] = child = new JObject();
            parent = child;
        }
        // A null value stores JSON null, which Get then reads back as the type's default.
        parent[parts[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
    }

    public IEnumerable<string> GetAllRootKeys() => _values.Properties().Select(p => p.Name).ToArray();

    /// <summary>
    /// Only root keys can be deleted. A key that is not there is ignored.
    /// </summary>
    public void Delete(string rootKey) => _values.Remove(rootKey);

    public Task CommitAsync(CancellationToken cancellationToken) => _owner.CommitAsync(_scope, _values, cancellationToken);

    public void Dispose()
    {
        // Repeated Dispose calls release the updater permit only once.
        if (_disposed)
            return;
        _disposed = true;
        _owner.ReleaseUpdater();
    }
}

public interface IGlobalAppSettingsUpdater : IDisposable
{
    T Get<T>(string key);

    void Set(string key, object? value);

    IEnumerable<string> GetAllRootKeys();

    void Delete(string rootKey);

    Task CommitAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The scopes a user's settings are read from: Global, then the user's own.
/// </summary>
public static class SettingsScopes
{
    /// <summary>
    /// For userId 5 this gives Global and then "User:5".
    /// </summary>
    public static SettingsScope[] User(int userId) => [SettingsScope.Global, new SettingsScope("User", userId.ToString())];
}

/// <summary>
/// A settings scope such as Global or User:5.
/// </summary>
public record SettingsScope(string Type, string? Id = null)
{
    public static readonly SettingsScope Global = new("Global");

    /// <summary>
    /// The result is the key in the scopes file, such as "Global" or "User:5".
    /// </summary>
    public override string ToString() => Id == null ? Type : Type + ":" + Id;
}

/// <summary>
/// A source of scoped settings, as a snapshot's source selector sees it.
/// </summary>
public interface IDynamicSettingsSource
{
}
