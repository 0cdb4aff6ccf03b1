/*
 * A SettingsPage subclass whose only behaviour is calling the base constructor with servicesOnly
 * and gameBoosterOnly both set to true.
 */
using Microsoft.Maui.Controls;
using MiroTia.Core.Connection;
using MiroTia.Diagnostics;
using MiroTia.UseCases.Presentation;

namespace MiroTia.UI.Views;

public sealed class GameModePage : SettingsPage
{
    /// <summary>
    /// Only the settings store is required; the other dependencies default to null and pass to the
    /// base unchanged.
    /// </summary>
    public GameModePage(
        IAppSettingsStore store,
        IVpnProfileStore? profileStore = null,
        IVpnServiceRoutingPolicyStore? serviceRoutingStore = null,
        IVpnServiceRoutingEngineState? routingEngineState = null,
        ISystemJournal? journal = null,
        IVpnEngine? vpnEngine = null)
        : base(servicesOnly: true, gameBoosterOnly: true, store, profileStore, serviceRoutingStore, routingEngineState, journal, vpnEngine)
    {
    }
}
