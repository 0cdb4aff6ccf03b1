/*
 * Builds a settings screen in code that serves three roles, chosen by two constructor flags: a
 * general page with a flip-animated theme picker and platform notes, a service-routing page, and a
 * game-only routing page. The routing pages keep an in-memory draft policy and copy every control
 * change into it. They compare the draft's fingerprint with the last saved one to set the save
 * button and the status text. The Loaded handler reads the stored policy and pushes it into the
 * controls while a loading flag mutes their handlers, and saving merges this page's services into
 * a fresh copy of the stored policy. Sections fade and shrink as they scroll in and out of view.
 */
using Microsoft.Maui.Dispatching;
using MiroTia.Core.Connection;
using MiroTia.Diagnostics;
using MiroTia.UI.Services;
using MiroTia.UseCases.Presentation;

namespace MiroTia.UI.Views;

/// <summary>
/// Has no fields: all state lives in locals captured by the constructor's lambdas and local
/// functions, so each page instance carries its own draft, flags and control maps.
/// </summary>
public class SettingsPage : ContentPage
{
    /// <summary>
    /// Builds the general settings page with both flags false, so no service cards are created and
    /// the appearance and platform sections are shown.
    /// </summary>
    public SettingsPage(
        IAppSettingsStore store,
        IVpnProfileStore? profileStore = null,
        IVpnServiceRoutingPolicyStore? serviceRoutingStore = null,
        IVpnServiceRoutingEngineState? routingEngineState = null,
        ISystemJournal? journal = null,
        IVpnEngine? vpnEngine = null)
        : this(false, false, store, profileStore, serviceRoutingStore, routingEngineState, journal, vpnEngine)
    {
    }

    /// <summary>
    /// Lets a derived page pick the routing layout for non-game services while the game-only flag
    /// stays off.
    /// </summary>
    protected SettingsPage(
        bool servicesOnly,
        IAppSettingsStore store,
        IVpnProfileStore? profileStore = null,
        IVpnServiceRoutingPolicyStore? serviceRoutingStore = null,
        IVpnServiceRoutingEngineState? routingEngineState = null,
        ISystemJournal? journal = null,
        IVpnEngine? vpnEngine = null)
        : this(servicesOnly, false, store, profileStore, serviceRoutingStore, routingEngineState, journal, vpnEngine)
    {
    }

    /// <summary>
    /// Does all of the construction. The title checks the game flag first. servicesOnly decides
    /// between routing content and general content, while gameBoosterOnly only narrows which
    /// services get cards, so with servicesOnly false it changes little more than the title.
    /// </summary>
    protected SettingsPage(
        bool servicesOnly,
        bool gameBoosterOnly,
        IAppSettingsStore store,
        IVpnProfileStore? profileStore = null,
        IVpnServiceRoutingPolicyStore? serviceRoutingStore = null,
        IVpnServiceRoutingEngineState? routingEngineState = null,
        ISystemJournal? journal = null,
        IVpnEngine? vpnEngine = null)
    {
        Title = gameBoosterOnly ? "GameBooster" : servicesOnly ? "Сервисы" : "Настройки";
        AppThemePreferences.ApplyPageBackground(this);
        // The theme id comes from device preferences, defaults to System and is normalized before
        // the carousel uses it as its starting position.
        var savedThemeId = AppThemePreferences.NormalizeThemeId(Preferences.Default.Get("appearance.theme", "System"));
        var themeCarousel = new ThemeCarousel(AppThemePreferences.Themes.Select(theme => theme.Id), savedThemeId);
        var themeIndexLabel = new Label { FontSize = 10, HorizontalTextAlignment = TextAlignment.Center };
        var themeNameLabel = new Label { FontSize = 16, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center };
        var themeDescriptionLabel = new Label { FontSize = 11, HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.Fill, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 2 };
        var themePreviewCard = new Border { HeightRequest = 190, Padding = 12, StrokeThickness = 1, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 } };
        var previewBrandLabel = new Label { Text = "TORTEREL VPN", FontSize = 9, CharacterSpacing = 1.5, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center };
        var previewText = new VerticalStackLayout { Spacing = 5, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Fill, Children = { previewBrandLabel, themeNameLabel, themeDescriptionLabel } };
        var previousTheme = new Button { Text = "‹", FontSize = 25, WidthRequest = 36, HeightRequest = 36, MinimumHeightRequest = 36, Padding = 0, CornerRadius = 18, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, AutomationId = "ThemePreviousButton" };
        var nextTheme = new Button { Text = "›", FontSize = 25, WidthRequest = 36, HeightRequest = 36, MinimumHeightRequest = 36, Padding = 0, CornerRadius = 18, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, AutomationId = "ThemeNextButton" };
        // Three columns: a fixed 36-unit arrow button on each side of a star column that holds the
        // centered preview text.
        var carousel = new Grid { ColumnDefinitions = { new ColumnDefinition(new GridLength(36)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(36)) }, ColumnSpacing = 8, VerticalOptions = LayoutOptions.Fill };
        carousel.Add(previousTheme, 0, 0);
        carousel.Add(previewText, 1, 0);
        carousel.Add(nextTheme, 2, 0);
        themePreviewCard.Content = carousel;
        themePreviewCard.AutomationId = "ThemePreviewCard";
        var themeStatus = new Label { FontSize = 11, HorizontalTextAlignment = TextAlignment.Center };
        AppThemePreferences.ApplySecondaryText(themeIndexLabel);
        AppThemePreferences.ApplySecondaryText(themeDescriptionLabel);
        AppThemePreferences.ApplySecondaryText(themeStatus);

        // Repaints the preview card, labels and arrow buttons from the palette of the carousel's
        // current theme, resolved against the app's requested light or dark theme. The counter is
        // one-based, so index 0 of 5 themes reads as 1 of 5.
        void ApplySelectedThemePreview()
        {
            var palette = AppThemePreferences.GetPalette(themeCarousel.SelectedThemeId, Microsoft.Maui.Controls.Application.Current?.RequestedTheme);
            themeIndexLabel.Text = $"{themeCarousel.SelectedIndex + 1} ИЗ {themeCarousel.Count}";
            themeNameLabel.Text = palette.Name;
            themeDescriptionLabel.Text = palette.Description;
            themePreviewCard.BackgroundColor = palette.PageBackground;
            themePreviewCard.Stroke = new SolidColorBrush(palette.Border);
            previewBrandLabel.TextColor = palette.Accent;
            themeNameLabel.TextColor = palette.PrimaryText;
            themeDescriptionLabel.TextColor = palette.SecondaryText;
            previousTheme.BackgroundColor = palette.CardBackground;
            previousTheme.TextColor = palette.PrimaryText;
            nextTheme.BackgroundColor = palette.CardBackground;
            nextTheme.TextColor = palette.PrimaryText;
        }

        ApplySelectedThemePreview();
        // Stores one delegate so the same instance is added on Appearing and removed on
        // Disappearing, which keeps subscriptions from piling up across visits.
        Action themeChangedHandler = ApplySelectedThemePreview;
        // Only the general page shows a theme preview, so routing pages never listen for theme
        // changes.
        if (!servicesOnly)
        {
            Appearing += (_, _) => AppThemePreferences.ThemeChanged += themeChangedHandler;
            Disappearing += (_, _) => AppThemePreferences.ThemeChanged -= themeChangedHandler;
        }
        // Guard shared by both arrow buttons; a click that arrives while a flip is running is
        // dropped, not queued.
        var isFlippingTheme = false;
        async Task FlipThemeAsync(bool moveForward)
        {
            if (isFlippingTheme) return;
            isFlippingTheme = true;
            previousTheme.IsEnabled = false;
            nextTheme.IsEnabled = false;
            try
            {
                // The first half of the flip turns the card edge-on, where the swap cannot be
                // seen. The new id is then written to device preferences and applied app-wide
                // before the preview is repainted.
                await themePreviewCard.RotateYToAsync(90, 150, Easing.CubicIn);
                var themeId = moveForward ? themeCarousel.MoveNext() : themeCarousel.MovePrevious();
                Preferences.Default.Set("appearance.theme", themeId);
                if (Microsoft.Maui.Controls.Application.Current is { } appForTheme)
                    AppThemePreferences.Apply(appForTheme, themeId);
                ApplySelectedThemePreview();
                // Jumping to -90 puts the card at the opposite edge, so the second half turns the
                // new face toward the user instead of unwinding back the way it came.
                themePreviewCard.RotationY = -90;
                await themePreviewCard.RotateYToAsync(0, 200, Easing.CubicOut);
                // The store write happens after the visual change, so a failure here only changes
                // the status text; the theme stays applied and remains in device preferences.
                try
                {
                    await store.SetAsync("appearance.theme", themeId);
                    themeStatus.Text = $"Тема «{AppThemePreferences.GetPalette(themeId, Microsoft.Maui.Controls.Application.Current?.RequestedTheme).Name}» применена.";
                }
                catch (Exception ex) { themeStatus.Text = $"Тема применена, но не удалось сохранить настройку: {ex.Message}"; }
            }
            finally
            {
                // The buttons and the guard are released only after this recovery turn finishes,
                // so a new flip never starts from a half-turned card.
                if (Math.Abs(themePreviewCard.RotationY) > 0.1)
                {
                    // Восстанавливаем лицевую сторону, если анимация прервалась между половинами flip.
                    themePreviewCard.RotationY = -90;
                    await themePreviewCard.RotateYToAsync(0, 200, Easing.CubicOut);
                }
                previousTheme.IsEnabled = true;
                nextTheme.IsEnabled = true;
                isFlippingTheme = false;
            }
        }
        // Both arrows go through the same flip routine; the flag only decides between MoveNext and
        // MovePrevious.
        previousTheme.Clicked += async (_, _) => await FlipThemeAsync(false);
        nextTheme.Clicked += async (_, _) => await FlipThemeAsync(true);
        var themesContent = new VerticalStackLayout { Spacing = 7, Children = { themePreviewCard, themeIndexLabel, themeStatus } };
        var licensesButton = new Button { Text = "Открыть лицензии компонентов", HeightRequest = 46 };
        // Shows the license notice first and opens the browser only when the user picks the
        // confirming button.
        licensesButton.Clicked += async (_, _) =>
        {
            var shouldOpen = await DisplayAlertAsync("Открытый компонент", "Android-клиент включает sing-box libbox 1.14.3, а Windows-сборка использует sing-box 1.14.3 для выборочной маршрутизации сервисов по доменам и выбранному UDP-endpoint KCD:MP. Компоненты распространяются по лицензии GPL-3.0. Полный текст GPL и уведомление приложены к приложению и указаны на странице загрузок.", "Открыть исходный код", "Закрыть");
            if (shouldOpen)
                await Browser.Default.OpenAsync("https://github.com/singbox-android/libbox/tree/v1.14.3");
        };

        // Route profiles are captured once, and picker indices map directly onto this array. An
        // empty array leaves the fallback route id empty and keeps every service switch disabled.
        var routeProfiles = VpnServiceRoutingProfileCatalog.Available.ToArray();
        var fallbackRouteId = routeProfiles.FirstOrDefault()?.Id ?? string.Empty;
        // Placeholder draft until the stored policy loads: every catalog service is disabled on
        // the first route. UDP-endpoint services get port 7777, the default the endpoint help text
        // also names. Their public directory flag is true only for one specific id and false for
        // the rest, while domain-based services get null.
        var draftPolicy = new VpnServiceRoutingPolicy(VpnServiceCatalog.Services.Select(service => new VpnServiceRouteSetting(
            ServiceId: service.Id,
            Enabled: false,
            RouteId: fallbackRouteId,
            CustomEndpoints: null,
            EndpointPort: service.RoutingKind == VpnServiceRoutingKind.UdpEndpoint ? 7777 : null,
            EndpointAddress: null,
            IncludePublicEndpointDirectory: service.RoutingKind == VpnServiceRoutingKind.UdpEndpoint ? service.Id == "kcdmp" : null)).ToArray());
        // Fingerprinting the placeholder makes the draft start out unchanged. Together with
        // policyLoaded being false, this keeps the save button off until Loaded replaces both
        // values.
        var savedFingerprint = VpnServiceRoutingPolicyFingerprint.ComputeDraft(draftPolicy);
        var policyLoaded = false;
        // isLoadingPolicy mutes the control handlers while Loaded writes stored values into them.
        // isSavingPolicy blocks a second save. savedWhileVpnConnected keeps the reconnect hint on
        // screen until the engine reports the saved fingerprint as applied.
        var isLoadingPolicy = false;
        var isSavingPolicy = false;
        var savedWhileVpnConnected = false;
        // Case-insensitive maps from service id to its controls, filled as cards are built and
        // read by Loaded to push stored settings back into the matching controls. Services without
        // a card here are simply absent.
        var serviceSwitches = new Dictionary<string, Switch>(StringComparer.OrdinalIgnoreCase);
        var servicePickers = new Dictionary<string, Picker>(StringComparer.OrdinalIgnoreCase);
        var customEndpointEditors = new Dictionary<string, Editor>(StringComparer.OrdinalIgnoreCase);
        var publicEndpointDirectorySwitches = new Dictionary<string, Switch>(StringComparer.OrdinalIgnoreCase);
        var endpointPanels = new Dictionary<string, VerticalStackLayout>(StringComparer.OrdinalIgnoreCase);
        var serviceRoutingStatus = new Label { FontSize = 12, LineBreakMode = LineBreakMode.WordWrap };
        AppThemePreferences.ApplySecondaryText(serviceRoutingStatus);
        var saveServiceRouting = new Button { Text = "Сохранить конфигурацию", HeightRequest = 48, IsEnabled = false, AutomationId = "SaveServiceRoutingConfiguration" };
        var serviceCards = new List<Border>();
        // Ids of the services that got a card on this page; saving replaces only these entries in
        // the stored policy.
        var editableServiceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The routing UI appears only on Windows or Android, and only when a routing store was
        // supplied.
        var routingAvailable = (OperatingSystem.IsWindows() || OperatingSystem.IsAndroid()) && serviceRoutingStore is not null;
        // Recomputes the save button and the status text from the draft, the saved fingerprint and
        // the engine report. It is called after every control edit, after load and save, on
        // Appearing and on each engine state change.
        void UpdateRoutingSaveState()
        {
            // Before the load completes the button stays off, and the status shows either the
            // no-routes message or the loading message.
            if (!policyLoaded)
            {
                saveServiceRouting.IsEnabled = false;
                serviceRoutingStatus.Text = routeProfiles.Length == 0
                    ? "В приложении пока нет доступных VPN-маршрутов."
                    : "Загружаю сохранённую конфигурацию…";
                return;
            }

            // Pending edits are detected by comparing the ordinal fingerprint strings of the draft
            // and of the last saved or loaded policy.
            var hasChanges = !string.Equals(
                VpnServiceRoutingPolicyFingerprint.ComputeDraft(draftPolicy),
                savedFingerprint,
                StringComparison.Ordinal);
            // A save in progress keeps the button off even when edits remain.
            saveServiceRouting.IsEnabled = hasChanges && !isSavingPolicy;
            if (hasChanges)
            {
                // Finds the first enabled UDP-endpoint service that has the public directory not
                // switched on and has neither a custom endpoint list nor a single address. Its
                // name goes into the status text, but the button state set above is left as it is.
                var incompleteGameService = draftPolicy.Services.FirstOrDefault(setting =>
                {
                    var service = VpnServiceCatalog.Find(setting.ServiceId);
                    return setting.Enabled
                        && service?.RoutingKind == VpnServiceRoutingKind.UdpEndpoint
                        && setting.IncludePublicEndpointDirectory != true
                        && string.IsNullOrWhiteSpace(setting.CustomEndpoints)
                        && string.IsNullOrWhiteSpace(setting.EndpointAddress);
                });
                if (incompleteGameService is not null)
                {
                    var serviceName = VpnServiceCatalog.Find(incompleteGameService.ServiceId)?.Name ?? incompleteGameService.ServiceId;
                    serviceRoutingStatus.Text = $"Для маршрута {serviceName} включи публичный список или добавь адрес хотя бы одного сервера.";
                    return;
                }

                serviceRoutingStatus.Text = "Есть несохранённые изменения. Они начнут действовать после сохранения и следующего подключения VPN.";
                return;
            }

            // With no unsaved edits, the status reflects the engine in this order: the reconnect
            // hint while a connected-session save is pending, then a rejection, then a timestamped
            // acceptance, otherwise a not-yet-applied note. Without an engine state object every
            // check sees null and the last branch is used.
            var engineState = routingEngineState?.Current;
            // The pending flag clears once the engine reports the saved fingerprint as applied,
            // which lets the later branches report acceptance instead.
            if (savedWhileVpnConnected)
            {
                if (engineState?.AppliedPolicyFingerprint == savedFingerprint)
                    savedWhileVpnConnected = false;
            }
            if (savedWhileVpnConnected)
            {
                serviceRoutingStatus.Text = "Конфигурация сохранена. Текущий сеанс VPN продолжает работать по прежним правилам. Отключи и снова подключи VPN, чтобы применить изменения.";
            }
            else if (engineState?.RejectedPolicyFingerprint == savedFingerprint && !string.IsNullOrWhiteSpace(engineState.Error))
            {
                serviceRoutingStatus.Text = $"VPN-движок не принял сохранённую конфигурацию: {engineState.Error}";
            }
            else if (engineState?.AppliedPolicyFingerprint == savedFingerprint && engineState.AppliedAt is { } appliedAt)
            {
                serviceRoutingStatus.Text = $"VPN-движок принял эту конфигурацию {appliedAt.ToLocalTime():dd.MM.yyyy HH:mm:ss}.";
            }
            else
            {
                // The fallback wording depends on whether any service is enabled; with none
                // enabled, the next connection runs in ordinary VPN mode.
                var enabledServices = draftPolicy.Services.Count(service => service.Enabled);
                serviceRoutingStatus.Text = enabledServices > 0
                    ? "Конфигурация сохранена и ещё не применена VPN-движком. Она будет применена при следующем подключении."
                    : "Конфигурация сохранена, но ещё не подтверждена VPN-движком. При следующем подключении с выключенными сервисами будет действовать обычный режим VPN.";
            }
        }
        // Ignores a click, and journals it, when there is no store, nothing has loaded or a save
        // is already running; otherwise it merges, saves and reports.
        saveServiceRouting.Clicked += async (_, _) =>
        {
            if (serviceRoutingStore is null || !policyLoaded || isSavingPolicy)
            {
                await WriteJournalAsync(JournalLevel.Warning, "ServiceRoutingSaveIgnored", $"save_available={serviceRoutingStore is not null}; policy_loaded={policyLoaded}; save_in_progress={isSavingPolicy}.");
                return;
            }

            // Setting the flag before UpdateRoutingSaveState makes that call disable the button;
            // the status text it writes is then replaced by the in-progress message.
            isSavingPolicy = true;
            var policyToSave = draftPolicy;
            string? saveError = null;
            UpdateRoutingSaveState();
            serviceRoutingStatus.Text = "Сохраняю конфигурацию…";
            try
            {
                await WriteJournalAsync(JournalLevel.Information, "ServiceRoutingSaveStarted", $"services={policyToSave.Services.Count}; enabled={policyToSave.Services.Count(item => item.Enabled)}.");
                // Берём актуальную сохранённую конфигурацию и заменяем в ней только
                // сервисы этой страницы, чтобы не затереть изменения других страниц.
                var saved = await serviceRoutingStore.GetAsync();
                var draftSettings = policyToSave.Services.ToDictionary(item => item.ServiceId, StringComparer.OrdinalIgnoreCase);
                // An entry is replaced by the draft's version only if its id is in
                // editableServiceIds and in the draft. Other pages' services keep their stored
                // values, and a service missing from the stored list is not added. Example: stored
                // A on and B off, and this page switches B on, so A on and B on are saved.
                policyToSave = saved with
                {
                    Services = saved.Services.Select(savedSetting =>
                        editableServiceIds.Contains(savedSetting.ServiceId)
                            && draftSettings.TryGetValue(savedSetting.ServiceId, out var draftSetting)
                            ? draftSetting
                            : savedSetting).ToArray()
                };
                // The VPN state is read before the write. If the query throws, the failure is
                // journaled and the save goes on as if the VPN were disconnected.
                var vpnWasConnected = false;
                if (vpnEngine is not null)
                {
                    try
                    {
                        var status = await vpnEngine.GetStatusAsync();
                        vpnWasConnected = status.State == ConnectionState.Connected;
                    }
                    catch (Exception ex)
                    {
                        await WriteJournalAsync(JournalLevel.Warning, "ServiceRoutingConnectionStateUnavailable", "Could not determine whether VPN was connected while saving the routing configuration.", ex);
                    }
                }
                await serviceRoutingStore.SaveAsync(policyToSave);
                // The draft becomes the merged policy, so its fingerprint matches the saved one
                // and the page shows no pending edits, even for entries owned by other pages.
                draftPolicy = policyToSave;
                savedFingerprint = VpnServiceRoutingPolicyFingerprint.ComputeDraft(policyToSave);
                // Recording a save made while connected makes UpdateRoutingSaveState keep the
                // reconnect hint until the engine applies this fingerprint.
                savedWhileVpnConnected = vpnWasConnected;
                serviceRoutingStatus.Text = vpnWasConnected
                    ? "Конфигурация сохранена. Текущий сеанс VPN продолжает работать по прежним правилам. Отключи и снова подключи VPN, чтобы применить изменения."
                    : "Конфигурация сохранена. Она применится при следующем подключении VPN.";
                await WriteJournalAsync(JournalLevel.Information, "ServiceRoutingSaveSucceeded", $"services={policyToSave.Services.Count}; enabled={policyToSave.Services.Count(item => item.Enabled)}.");
            }
            catch (Exception ex)
            {
                // Only the message is kept; the finally block decides what to show with it.
                saveError = ex.Message;
                await WriteJournalAsync(JournalLevel.Error, "ServiceRoutingSaveFailed", "Не удалось сохранить конфигурацию маршрутизации сервисов.", ex);
            }
            finally
            {
                isSavingPolicy = false;
                // On success the state refresh may replace the message written above with
                // engine-derived text. On failure the button is turned back on so the same draft
                // can be retried.
                if (saveError is null)
                    UpdateRoutingSaveState();
                else
                {
                    saveServiceRouting.IsEnabled = true;
                    serviceRoutingStatus.Text = $"Не удалось сохранить конфигурацию: {saveError}";
                }
            }
        };
        // Holds the top-level views that the scroll effect fades. It is filled after the cards
        // exist and the scroll view is set later, so until then the effect returns early or finds
        // nothing to animate.
        var settingsSections = new List<View>();
        ScrollView? scrollView = null;

        // Status changes can arrive while Settings or GameBooster is open on a
        // different thread. Keep the update handler stable for reliable detachment.
        void HandleRoutingStateChanged(object? sender, VpnServiceRoutingEngineState state) =>
            MainThread.BeginInvokeOnMainThread(UpdateRoutingSaveState);
        // A missing journal skips the write, and any exception from the journal is swallowed, so
        // logging failures do not interrupt a load or a save.
        async Task WriteJournalAsync(JournalLevel level, string eventCode, string message, Exception? exception = null)
        {
            if (journal is null) return;
            try { await journal.WriteAsync(level, "Settings", eventCode, message, exception); }
            catch { }
        }

        // Fades and scales each section by how much of it is inside the viewport. Example:
        // viewport 600, section height 200, top at 500 gives exit progress (600-500)/200 = 0.5,
        // eased to 0.3, so opacity is 0.3 and scale is 0.92 + 0.08*0.3 = 0.944. A section fully
        // inside gets opacity 1 and scale 1.
        void AnimateVisibleSection()
        {
            if (scrollView is null) return;
            var viewportHeight = scrollView.Height;
            // Skips layout passes that run before the scroll view has a size.
            if (viewportHeight <= 0) return;
            var scrollY = scrollView.ScrollY;
            foreach (var view in settingsSections)
            {
                // An unmeasured section would cause a division by zero below, so it is left
                // unchanged.
                if (view.Height <= 0)
                {
                    continue;
                }

                var top = view.Y - scrollY;
                // Enter progress is 0 when the section's bottom reaches the viewport top and 1
                // once its top is at or below that edge. Exit progress mirrors this at the
                // viewport bottom, and taking the minimum fades whichever edge the section is
                // crossing.
                var enterProgress = SettingsPage.EaseSectionVisibility((top + view.Height) / view.Height);
                var exitProgress = SettingsPage.EaseSectionVisibility((viewportHeight - top) / view.Height);
                view.Opacity = Math.Min(enterProgress, exitProgress);
                view.Scale = 0.92 + (1 - 0.92) * view.Opacity;
            }
        }

        var servicesHeading = new Label
        {
            Text = gameBoosterOnly ? "Игровые сервисы" : "Маршрутизация сервисов",
            FontSize = 17,
            FontAttributes = FontAttributes.Bold
        };
        AppThemePreferences.ApplyPrimaryText(servicesHeading);
        var servicesIntro = new Label
        {
            Text = gameBoosterOnly
                ? "Выбери игровые маршруты. Сохранённые изменения применятся при следующем подключении VPN."
                : "Включи нужные сервисы. После сохранения конфигурации переподключи VPN, чтобы применить изменения.",
            FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap
        };
        AppThemePreferences.ApplySecondaryText(servicesIntro);
        // The heading and intro show only when routing is available; otherwise a notice section
        // stands in for them.
        var servicesIntroPanel = new VerticalStackLayout { Spacing = 4, IsVisible = routingAvailable, Children = { servicesHeading, servicesIntro } };
        saveServiceRouting.IsVisible = routingAvailable;
        serviceRoutingStatus.IsVisible = routingAvailable;

        foreach (var service in VpnServiceCatalog.Services)
        {
            // A hard-coded id list splits the catalog: game ids get cards only on the game page,
            // and all other ids only on the plain services page.
            var isGameService = service.Id is "kcdmp" or "valorant" or "chesscom" or "blizzard" or "repo" or "peak" or "roblox" or "vrchat" or "robrun" or "marvelrivals" or "clashofclans" or "civilization" or "nte" or "battlefield" or "clashroyale" or "apexlegends" or "callofduty" or "brawlstars" or "rainbowsix" or "gtaonline";
            // The general page gets no cards at all. Otherwise a service is kept when its game
            // membership matches the game flag.
            if (!servicesOnly || gameBoosterOnly != isGameService)
                continue;

            editableServiceIds.Add(service.Id);
            // At this point the draft holds one entry per catalog service, so First finds a match.
            // These values only seed the controls; Loaded overwrites them later.
            var setting = draftPolicy.Services.First(item => item.ServiceId == service.Id);
            var label = new Label { Text = service.Name, FontSize = 15, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.NoWrap };
            AppThemePreferences.ApplyPrimaryText(label);
            // The icon file name differs by platform: on Windows the scale-100 asset variant is
            // requested.
            var serviceIconFile = OperatingSystem.IsWindows() ? $"{service.Id}.scale-100.png" : $"{service.Id}.png";
            var serviceIcon = new Image { Source = ImageSource.FromFile(serviceIconFile), WidthRequest = 26, HeightRequest = 26, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
            // Two ids get a white backing behind their icons; every other icon sits on a
            // transparent pill.
            var serviceIconPill = new Border
            {
                WidthRequest = 40,
                HeightRequest = 40,
                Padding = 7,
                StrokeThickness = 0,
                BackgroundColor = service.Id is "openai" or "appletv" ? Colors.White : Colors.Transparent,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
                Content = serviceIcon,
                VerticalOptions = LayoutOptions.Center
            };
            // The switch is disabled when no route profiles exist, since an enabled service would
            // have no route to pick.
            var toggle = new Switch { IsToggled = setting.Enabled, OnColor = Color.FromArgb("#34C759"), ThumbColor = Colors.White, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center, MinimumWidthRequest = 52, IsEnabled = routeProfiles.Length > 0, AutomationId = $"ServiceToggle_{service.Id}" };
            AutomationProperties.SetName(toggle, $"Направлять {service.Name} через VPN");
            AutomationProperties.SetHelpText(
                toggle,
                service.RoutingKind == VpnServiceRoutingKind.UdpEndpoint
                    ? "Через VPN направляются UDP-подключения к публичным серверам KCD:MP и к адресам, добавленным вручную."
                    : service.Id == "telegram"
                        ? "Один переключатель для Telegram Web и Telegram Desktop: веб-версия идёт по доменам, приложение — по опубликованным IPv4-сетям Telegram. IPv6 не охвачен."
                        : service.Id == "valorant"
                            ? "Домены VALORANT и Riot Games направляются через VPN для любого приложения. Игровые UDP-сессии подключаются к динамическим IP и не охватываются доменным правилом."
                            : "Правило применяется к доменам сервиса и сохраняется отдельной кнопкой.");
            // FindIndex returns -1 for an unknown or empty route id, which leaves the picker with
            // no selection. The picker is shown and enabled only for enabled services.
            var profilePicker = new Picker { Title = $"VPN-маршрут для {service.Name}", ItemsSource = routeProfiles.Select(route => route.Name).ToArray(), SelectedIndex = Array.FindIndex(routeProfiles, route => route.Id == setting.RouteId), IsVisible = setting.Enabled, IsEnabled = setting.Enabled && routeProfiles.Length > 0, AutomationId = $"ServiceRoute_{service.Id}" };
            var routeLabel = new Label { Text = "VPN-сервер", FontSize = 11, VerticalOptions = LayoutOptions.Center };
            AppThemePreferences.ApplySecondaryText(routeLabel);
            var routePickerRow = new Grid { ColumnDefinitions = { new ColumnDefinition(new GridLength(78)), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8, IsVisible = setting.Enabled, Children = { routeLabel, profilePicker } };
            Grid.SetColumn(profilePicker, 1);
            Editor? endpointEditor = null;
            Switch? publicEndpointDirectorySwitch = null;
            VerticalStackLayout? endpointPanel = null;
            // Only UDP-endpoint services get the directory switch and the endpoint editor.
            if (service.RoutingKind == VpnServiceRoutingKind.UdpEndpoint)
            {
                // A null directory flag is shown as on, the same way Loaded treats it.
                publicEndpointDirectorySwitch = new Switch { IsToggled = setting.IncludePublicEndpointDirectory ?? true, OnColor = Color.FromArgb("#34C759"), ThumbColor = Colors.White, HorizontalOptions = LayoutOptions.End, IsEnabled = setting.Enabled, AutomationId = $"ServicePublicDirectory_{service.Id}" };
                var directoryLabel = new Label { Text = "Все активные публичные серверы KCD:MP", FontSize = 12, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation };
                AppThemePreferences.ApplyPrimaryText(directoryLabel);
                AutomationProperties.SetName(publicEndpointDirectorySwitch, "Использовать публичный список серверов KCD:MP");
                AutomationProperties.SetHelpText(publicEndpointDirectorySwitch, "Список обновляется при подключении VPN.");
                var directoryRow = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8, Children = { directoryLabel, publicEndpointDirectorySwitch } };
                Grid.SetColumn(publicEndpointDirectorySwitch, 1);
                var endpointHeading = new Label { Text = "Свои и приватные серверы", FontSize = 12, FontAttributes = FontAttributes.Bold };
                AppThemePreferences.ApplyPrimaryText(endpointHeading);
                endpointEditor = new Editor
                {
                    Text = setting.CustomEndpoints ?? (setting.EndpointAddress is null ? string.Empty : $"{setting.EndpointAddress}:{setting.EndpointPort ?? 7777}"),
                    Placeholder = "203.0.113.10:7781\nplay.example.org:7777",
                    AutoSize = EditorAutoSizeOption.TextChanges,
                    HeightRequest = 76,
                    MaxLength = 4000,
                    AutomationId = $"ServiceCustomEndpoints_{service.Id}"
                };
                var endpointHelp = new Label { Text = "По одному адресу в строке: публичный IP:порт или домен:порт. Если порт не указан, используется 7777. Вводи серверы, которых нет в публичном списке, или добавляй свои серверы.", FontSize = 11, LineBreakMode = LineBreakMode.WordWrap };
                AppThemePreferences.ApplySecondaryText(endpointHelp);
                endpointPanel = new VerticalStackLayout { Spacing = 6, IsVisible = setting.Enabled, Children = { directoryRow, endpointHeading, endpointEditor, endpointHelp } };
            }
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(new GridLength(44)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 10, HeightRequest = 58, VerticalOptions = LayoutOptions.Center, Children = { serviceIconPill, label, toggle } };
            Grid.SetColumn(label, 1);
            Grid.SetColumn(toggle, 2);
            var content = new VerticalStackLayout { Spacing = 4, Children = { row, routePickerRow } };
            if (endpointPanel is not null)
                content.Children.Add(endpointPanel);
            serviceSwitches[service.Id] = toggle;
            servicePickers[service.Id] = profilePicker;
            if (endpointEditor is not null)
            {
                customEndpointEditors[service.Id] = endpointEditor;
                // The null-forgiving operators hold because all three controls are created
                // together in the UDP branch above.
                publicEndpointDirectorySwitches[service.Id] = publicEndpointDirectorySwitch!;
                endpointPanels[service.Id] = endpointPanel!;
                // Each control handler rebuilds the draft with only this service's entry changed.
                // During a load it skips the update, so stored values pushed into the controls are
                // not echoed back into the draft.
                endpointEditor.TextChanged += (_, args) =>
                {
                    if (isLoadingPolicy) return;
                    draftPolicy = draftPolicy with { Services = draftPolicy.Services.Select(item =>
                        item.ServiceId == service.Id ? item with { CustomEndpoints = args.NewTextValue } : item).ToArray() };
                    UpdateRoutingSaveState();
                };
                publicEndpointDirectorySwitch!.Toggled += (_, args) =>
                {
                    if (isLoadingPolicy) return;
                    draftPolicy = draftPolicy with { Services = draftPolicy.Services.Select(item =>
                        item.ServiceId == service.Id ? item with { IncludePublicEndpointDirectory = args.Value } : item).ToArray() };
                    UpdateRoutingSaveState();
                };
            }
            // Toggling also shows or hides the route row, picker and endpoint panel and enables
            // the directory switch, so every dependent control follows the service's enabled flag.
            toggle.Toggled += (_, args) =>
            {
                if (isLoadingPolicy) return;
                draftPolicy = draftPolicy with { Services = draftPolicy.Services.Select(item =>
                    item.ServiceId != service.Id ? item : item with { Enabled = args.Value }).ToArray() };
                routePickerRow.IsVisible = args.Value;
                profilePicker.IsVisible = args.Value;
                profilePicker.IsEnabled = args.Value && routeProfiles.Length > 0;
                if (endpointPanel is not null)
                    endpointPanel.IsVisible = args.Value;
                if (publicEndpointDirectorySwitch is not null)
                    publicEndpointDirectorySwitch.IsEnabled = args.Value;
                UpdateRoutingSaveState();
            };
            profilePicker.SelectedIndexChanged += (_, _) =>
            {
                // Out-of-range indices, including -1 when the selection is cleared, are ignored so
                // the draft only receives route ids taken from the profile array.
                if (isLoadingPolicy || profilePicker.SelectedIndex < 0 || profilePicker.SelectedIndex >= routeProfiles.Length) return;
                var routeId = routeProfiles[profilePicker.SelectedIndex].Id;
                draftPolicy = draftPolicy with { Services = draftPolicy.Services.Select(item =>
                    item.ServiceId != service.Id ? item : item with { RouteId = routeId }).ToArray() };
                UpdateRoutingSaveState();
            };
            // Cards are hidden when routing is unavailable, and they are collected so they can
            // become separate animated sections.
            var serviceCard = new Border { Padding = new Thickness(12, 8), Stroke = Color.FromArgb("#343B49"), StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 }, Content = content, IsVisible = routingAvailable, AutomationId = $"ServiceCard_{service.Id}" };
            AppThemePreferences.ApplyCardBackground(serviceCard);
            serviceCards.Add(serviceCard);
        }

        // Routing pages listen for engine state changes only while visible and refresh the status
        // each time they appear; the general page does nothing here.
        Appearing += (_, _) =>
        {
            if (!servicesOnly) return;
            if (routingEngineState is not null)
                routingEngineState.Changed += HandleRoutingStateChanged;
            UpdateRoutingSaveState();
        };
        Disappearing += (_, _) =>
        {
            if (servicesOnly && routingEngineState is not null)
                routingEngineState.Changed -= HandleRoutingStateChanged;
        };

        // On routing pages each card, the save button and the status label are separate entries,
        // so each fades on its own. Without routing, a single notice card takes their place. The
        // general page gets the appearance and platform cards.
        settingsSections = servicesOnly
            ? (routingAvailable
                ? new List<View> { servicesIntroPanel }.Concat(serviceCards).Concat(new View[] { saveServiceRouting, serviceRoutingStatus }).ToList()
                : new List<View> { CreateSection(gameBoosterOnly ? "GameBooster" : "Сервисы", new Label
                    {
                        Text = OperatingSystem.IsWindows()
                            ? gameBoosterOnly
                                ? "Игровые маршруты сейчас недоступны."
                                : "Настройки маршрутизации сервисов сейчас недоступны."
                            : gameBoosterOnly
                                ? "Маршрутизация игровых сервисов сейчас доступна только в Windows."
                                : "Маршрутизация отдельных сервисов сейчас доступна только в Windows.",
                        FontSize = 12,
                        LineBreakMode = LineBreakMode.WordWrap
                    }) })
            : new List<View>
            {
                CreateSection("Внешний вид", themesContent),
                CreateSection("О платформе",
                    new Label { Text = GetEngineDescription(profileStore is not null), FontSize = 12 },
                    new Label { Text = "Android: libbox 1.14.3 · GPL-3.0", FontSize = 12, IsVisible = System.OperatingSystem.IsAndroid() },
                    licensesButton)
            };

        var pageContent = new VerticalStackLayout { Padding = new Thickness(20, 18, 20, 28), Spacing = 14 };
        foreach (var section in settingsSections)
            pageContent.Children.Add(section);

        // Scrolling, resizing of the viewport and resizing of the content all rerun the fade, so
        // sections update as cards expand or collapse.
        scrollView = new ScrollView { Content = pageContent };
        scrollView.Scrolled += (_, _) => AnimateVisibleSection();
        scrollView.SizeChanged += (_, _) => AnimateVisibleSection();
        pageContent.SizeChanged += (_, _) => AnimateVisibleSection();
        Content = scrollView;
        // Schedules the first fade pass and refreshes the theme preview on the general page. On
        // routing pages it loads the stored policy into the controls.
        Loaded += async (_, _) =>
        {
            // Queued on the dispatcher instead of run inline, so the pass runs after this handler
            // returns.
            scrollView.Dispatcher.Dispatch(AnimateVisibleSection);
            if (!servicesOnly)
            {
                try
                {
                    ApplySelectedThemePreview();
                    themeStatus.Text = $"Выбрана тема «{AppThemePreferences.GetPalette(themeCarousel.SelectedThemeId, Microsoft.Maui.Controls.Application.Current?.RequestedTheme).Name}».";
                }
                catch (Exception ex) { themeStatus.Text = $"Не удалось загрузить настройки внешнего вида: {ex.Message}"; }
            }
            if (servicesOnly)
            {
                if ((System.OperatingSystem.IsWindows() || System.OperatingSystem.IsAndroid()) && serviceRoutingStore is not null)
                {
                    // While this flag is set, the assignments to IsToggled, SelectedIndex and Text
                    // below fire the control handlers, which return without touching the draft.
                    isLoadingPolicy = true;
                    try
                    {
                        // The draft and the saved fingerprint both take the stored policy, so
                        // right after a load there are no pending edits.
                        draftPolicy = await serviceRoutingStore.GetAsync();
                        savedFingerprint = VpnServiceRoutingPolicyFingerprint.ComputeDraft(draftPolicy);
                        policyLoaded = true;
                        foreach (var setting in draftPolicy.Services)
                        {
                            // Stored settings for services that have no card on this page are
                            // skipped.
                            if (!serviceSwitches.TryGetValue(setting.ServiceId, out var control))
                                continue;
                            control.IsToggled = setting.Enabled;
                            if (servicePickers.TryGetValue(setting.ServiceId, out var picker))
                            {
                                picker.SelectedIndex = Array.FindIndex(routeProfiles, route => route.Id == setting.RouteId);
                                picker.IsVisible = setting.Enabled;
                                picker.IsEnabled = setting.Enabled && routeProfiles.Length > 0;
                                // The picker's parent is the route row grid built for its card, so
                                // the row's visibility follows the enabled flag as well.
                                if (picker.Parent is Grid routeRow)
                                    routeRow.IsVisible = setting.Enabled;
                                if (customEndpointEditors.TryGetValue(setting.ServiceId, out var endpointEditor))
                                    endpointEditor.Text = setting.CustomEndpoints
                                        ?? (setting.EndpointAddress is null
                                            ? string.Empty
                                            : $"{setting.EndpointAddress}:{setting.EndpointPort ?? 7777}");
                                if (publicEndpointDirectorySwitches.TryGetValue(setting.ServiceId, out var directorySwitch))
                                {
                                    directorySwitch.IsToggled = setting.IncludePublicEndpointDirectory ?? true;
                                    directorySwitch.IsEnabled = setting.Enabled;
                                }
                                if (endpointPanels.TryGetValue(setting.ServiceId, out var endpointPanel))
                                    endpointPanel.IsVisible = setting.Enabled;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed load leaves policyLoaded false, which keeps the save button off
                        // and makes the save handler ignore clicks.
                        policyLoaded = false;
                        saveServiceRouting.IsEnabled = false;
                        serviceRoutingStatus.Text = $"Не удалось загрузить сохранённые правила маршрутизации: {ex.Message}";
                        await WriteJournalAsync(JournalLevel.Error, "ServiceRoutingLoadFailed", "Не удалось загрузить сохранённые правила маршрутизации.", ex);
                    }
                    finally { isLoadingPolicy = false; }
                    // The state refresh runs only after the loading flag has been cleared in the
                    // finally block.
                    if (policyLoaded)
                    {
                        UpdateRoutingSaveState();
                        await WriteJournalAsync(JournalLevel.Information, "ServiceRoutingLoadSucceeded", $"services={draftPolicy.Services.Count}; enabled={draftPolicy.Services.Count(item => item.Enabled)}.");
                    }
                }
            }
        };
    }

    /// <summary>
    /// Wraps a title and views in a rounded card. Any Label among the views is restyled as
    /// secondary text, so callers can pass plain labels.
    /// </summary>
    private static Border CreateSection(string title, params View[] content)
    {
        var titleLabel = new Label { Text = title, FontSize = 17, FontAttributes = FontAttributes.Bold };
        AppThemePreferences.ApplyPrimaryText(titleLabel);
        var layout = new VerticalStackLayout
        {
            Spacing = 10,
            Children = { titleLabel }
        };
        foreach (var view in content)
        {
            if (view is Label label)
                AppThemePreferences.ApplySecondaryText(label);
            layout.Children.Add(view);
        }

        var card = new Border
        {
            Padding = 16,
            Stroke = Color.FromArgb("#343B49"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 },
            Content = layout
        };
        AppThemePreferences.ApplyCardBackground(card);
        return card;
    }

    /// <summary>
    /// A missing profile store selects the first message whatever the OS. Otherwise Android gets
    /// its own text, and every other platform gets the Windows text.
    /// </summary>
    private static string GetEngineDescription(bool profileStoreAvailable)
    {
        if (!profileStoreAvailable)
            return "iOS: требуется Network Extension и отдельная системная интеграция.";
        if (OperatingSystem.IsAndroid())
            return "Android: sing-box libbox внутри системной службы VpnService · Hysteria2 / VLESS Reality; выбранные сервисы идут через VPN, остальное напрямую.";
        return "Windows: WireGuard Tunnel Service для обычного режима; sing-box для выборочной маршрутизации по доменам и UDP-endpoint выбранного игрового сервера.";
    }

    /// <summary>
    /// Exposes the same fingerprint that the page compares, so tests can use it.
    /// </summary>
    internal static string FingerprintForTesting(VpnServiceRoutingPolicy policy)
        => VpnServiceRoutingPolicyFingerprint.ComputeDraft(policy);

    /// <summary>
    /// Applies smoothstep and then a power curve with exponent ln 0.3 / ln 0.5 ≈ 1.737, which maps
    /// the midpoint to 0.3: input 0.5 becomes smoothstep 0.5, and 0.5^1.737 = 0.3. Inputs are
    /// clamped first, so anything at or below 0 gives 0 and anything at or above 1 gives 1.
    /// </summary>
    internal static double EaseSectionVisibility(double progress)
    {
        var clamped = Math.Clamp(progress, 0.0, 1.0);
        var eased = clamped * clamped * (3.0 - 2.0 * clamped);
        var exponent = Math.Log(0.3) / Math.Log(0.5);
        return Math.Pow(eased, exponent);
    }
}
