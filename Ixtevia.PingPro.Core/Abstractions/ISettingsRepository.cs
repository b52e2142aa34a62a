/*
 * Stores typed setting values under string keys, and reads return T? so a value may be absent.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Ixtevia.PingPro.Core.Abstractions;

public interface ISettingsRepository
{
    Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default);

    Task SetAsync<T>(string key, T value, CancellationToken cancellationToken = default);
}
