namespace MiroTia.Storage;

public interface ISettingsStore
{
    /// <summary>
    /// Null when the key has never been set.
    /// </summary>
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the value under the key, replacing any earlier one.
    /// </summary>
    Task SetAsync(string key, string value, CancellationToken cancellationToken = default);
}
