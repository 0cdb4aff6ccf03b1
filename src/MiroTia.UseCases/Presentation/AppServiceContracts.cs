namespace MiroTia.UseCases.Presentation;

public interface IAppSettingsStore
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);
    Task SetAsync(string key, string value, CancellationToken cancellationToken = default);
}

public interface IAppNetworkDiagnostics
{
    Task<NetworkMeasurementView> MeasureAsync(string host, int samples = 10, CancellationToken cancellationToken = default);
}

public interface IAppSpeedTest
{
    Task<SpeedTestResultView> MeasureAsync(IProgress<SpeedTestProgressView>? progress = null, CancellationToken cancellationToken = default);
}
