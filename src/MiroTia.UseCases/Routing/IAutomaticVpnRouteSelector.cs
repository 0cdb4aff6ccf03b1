namespace MiroTia.UseCases.Routing;

/// <summary>
/// Connects over whichever route the implementation judges best; cancellable.
/// </summary>
public interface IAutomaticVpnRouteSelector
{
    Task<AutomaticRouteResult> ConnectBestAsync(CancellationToken cancellationToken = default);
}
