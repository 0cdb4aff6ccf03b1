/*
 * Builds the per-service tiles, toggles, route pickers and endpoint editors of the routes panel,
 * and keeps them in sync with a routing policy held in a store. ReloadAsync reads the policy into
 * _draft and pushes it into the controls registered in the _toggles, _pickers, _editors and
 * _directoryToggles dictionaries, with _loading set so the change handlers ignore those updates.
 * User edits rewrite _draft through ChangeDraft: toggles and pickers save at once, while editor
 * typing is debounced for 800 ms. SaveNowAsync runs one save at a time using _saving and
 * _saveAgain. SaveDraftAsync skips drafts whose fingerprint is unchanged and merges only editable
 * services into the latest stored policy.
 */
using MiroTia.Diagnostics;
using MiroTia.UseCases.Presentation;
namespace MiroTia.UI.Views;

public partial class MainPage
{
sealed partial class WindowsRoutesPanel : ContentView
{
 /// <summary>
 /// Stacks art, fades and glows under the content in one grid; later children draw on top, so the
 /// content platform sits above every decorative layer, and those layers are input-transparent.
 /// </summary>
 static Border CreateGameTile(string serviceId,View content)
 {
  // Services without an entry in GameAccents fall back to WindowsGreen for every accent-tinted
  // layer and for the stroke.
  var accent=GameAccents.TryGetValue(serviceId,out var hex)?Color.FromArgb(hex):WindowsGreen;
  // Starts at zero opacity; LoadGameArtAsync fades it in only when an art file is found.
  var art=new Microsoft.Maui.Controls.Image {Aspect=Aspect.AspectFill,Opacity=0,InputTransparent=true};
  // Hidden until art loads, then darkens the picture from top to bottom.
  var moodFade=new BoxView {InputTransparent=true,IsVisible=false,
   Background=new LinearGradientBrush(new GradientStopCollection{
    new GradientStop(Color.FromArgb("#5904101C"),0),new GradientStop(Color.FromArgb("#D904101C"),0.55f),new GradientStop(Color.FromArgb("#F204101C"),1)
   },new Point(0,0),new Point(0,1))};
  var accentGlow=new BoxView {InputTransparent=true,
   Background=new RadialGradientBrush(new GradientStopCollection{
    new GradientStop(accent.WithAlpha(.42f),0),new GradientStop(accent.WithAlpha(.14f),.45f),new GradientStop(accent.WithAlpha(0),1)
   },new Point(.6,.02),.9)};
  var leftGlow=new BoxView {InputTransparent=true,
   Background=new RadialGradientBrush(new GradientStopCollection{
    new GradientStop(accent.WithAlpha(.16f),0),new GradientStop(accent.WithAlpha(0),1)
   },new Point(.05,1),.6)};
  var platform=new ContentView {Padding=new Thickness(14),Content=content};
  var hoverGlow=new BoxView {InputTransparent=true,Opacity=0,
   Background=new RadialGradientBrush(new GradientStopCollection{
    new GradientStop(accent.WithAlpha(.38f),0),new GradientStop(accent.WithAlpha(.10f),.5f),new GradientStop(accent.WithAlpha(0),1)
   },new Point(.6,.02),1)};
  var body=new Grid {Children={art,moodFade,leftGlow,accentGlow,hoverGlow,platform}};
  // The shadow starts at zero opacity and shows only while the pointer is over the tile.
  var shadow=new Shadow {Brush=Colors.Black,Offset=new Point(0,14),Radius=26,Opacity=0};
  var restStroke=accent.WithAlpha(.22f);
  var tile=new Border
  {
   StrokeShape=new Microsoft.Maui.Controls.Shapes.RoundRectangle {CornerRadius=16},
   BackgroundColor=Color.FromArgb("#0A1C2B"),
   Padding=0,Stroke=restStroke,StrokeThickness=1,Shadow=shadow,Content=body
  };
  var gesture=new PointerGestureRecognizer();
  // Hovering raises the glow and shadow and switches the stroke to the full accent; leaving
  // restores the resting values captured above.
  gesture.PointerEntered+=(_,_)=>
  {
   hoverGlow.Opacity=.7;
   shadow.Opacity=1;
   tile.Stroke=accent; tile.StrokeThickness=1;
  };
  gesture.PointerExited+=(_,_)=>
  {
   hoverGlow.Opacity=0;
   shadow.Opacity=0;
   tile.Stroke=restStroke; tile.StrokeThickness=1;
  };
  tile.GestureRecognizers.Add(gesture);
  // Кадры игры — опциональный слой: первый найденный по пути GameArt/{id}.(jpg|png|webp);
  // нет файла — остаётся текущее оформление.
  _ = LoadGameArtAsync(serviceId,art,moodFade,accentGlow);
  // The tile is returned before the art finishes loading; the task started above updates the
  // layers later.
  return tile;
 }

 /// <summary>
 /// Tries jpg, png and webp in that order. A missing file moves on to the next extension, and an
 /// exception is swallowed for that extension, so the loop continues.
 /// </summary>
 static async Task LoadGameArtAsync(string serviceId,Microsoft.Maui.Controls.Image art,
  BoxView moodFade,BoxView accentGlow)
 {
  foreach(var ext in new[] {"jpg","png","webp"})
  {
   var file="GameArt/"+serviceId+"."+ext;
   try
   {
    if(!await FileSystem.AppPackageFileExistsAsync(file)) continue;
    Stream stream=await FileSystem.OpenAppPackageFileAsync(file);
    await using(stream)
    {
     // Buffers the whole file so the package stream can be disposed, while the image source
     // reopens the same bytes through a fresh MemoryStream each time.
     var bytes=new MemoryStream();
     await stream.CopyToAsync(bytes);
     var data=bytes.ToArray();
     art.Source=ImageSource.FromStream(()=>new MemoryStream(data));
     moodFade.IsVisible=true;
     // With art present, the accent glow drops to 0.6 opacity and the art fades in to 0.85 over
     // 260 ms.
     accentGlow.Opacity=.6;
     await art.FadeTo(.85,260,Easing.CubicOut);
    }
    // Reached only after a successful load, so later extensions are not tried.
    break;
   }
   catch{/* нет или сломан файл — плитка без кадра */}
  }
 }

 /// <summary>
 /// Two ids get fixed display titles; every other service uses its Name.
 /// </summary>
 static string GameTitle(VpnRoutableService service)=> service.Id=="valorant"?"VALORANT":
  service.Id=="kcdmp"?"KCD:MP":service.Name;
 static Label DescriptionLabel(VpnRoutableService service)
 {
  // Ids with no entry in WindowsServiceDescriptions get an empty description.
  var label=WindowsLabel(WindowsServiceDescriptions.GetValueOrDefault(service.Id,string.Empty),10,WindowsMuted);
  label.LineBreakMode=LineBreakMode.WordWrap; return label;
 }
 WindowsToggle CreateToggle(VpnRoutableService service)
 {
  var toggle=new WindowsToggle("Направлять "+service.Name+" через VPN",$"ServiceToggle_{service.Id}");
  toggle.IsEnabled=false; // До первой загрузки/проверки нельзя отправлять неопределённое состояние.
  // Change ignores the event while _loading is set, so state pushed during ReloadAsync does not
  // start a save.
  toggle.Toggled+=value=>Change(service.Id,setting=>setting with {Enabled=value});
  // Registered by service id so ReloadAsync can push stored state into it; a later toggle for the
  // same id replaces the earlier one.
  _toggles[service.Id]=toggle; return toggle;
 }
 View BuildRouteDetails(VpnRoutableService service)
 {
  // Hidden until ShowEnabled reveals it for an enabled service.
  var panel=new VerticalStackLayout {Spacing=8,IsVisible=false};
  // The picker appears only when there is more than one route to choose from.
  if(_routes.Length>1)
  {
   var picker=new Picker {Title="VPN-сервер для "+service.Name,ItemsSource=_routes.Select(route=>route.Name).ToArray(),
    FontFamily="Segoe UI",FontSize=11,TextColor=WindowsInk,TitleColor=WindowsMuted,BackgroundColor=Color.FromArgb("#081A2B"),AutomationId=$"ServiceRoute_{service.Id}"};
   picker.SelectedIndexChanged+=(_,_)=>
   {
    // Ignores the -1 index, which ReloadAsync sets when a stored RouteId matches no route.
    if(picker.SelectedIndex<0||picker.SelectedIndex>=_routes.Length) return;
    var routeId=_routes[picker.SelectedIndex].Id;
    Change(service.Id,setting=>setting with {RouteId=routeId});
   };
   _pickers[service.Id]=picker;
   var routeRow=new Grid {
    ColumnDefinitions={new ColumnDefinition(new GridLength(78)),new ColumnDefinition(GridLength.Star)},
    ColumnSpacing=8
   };
   routeRow.Add(WindowsLabel("VPN-сервер",10,WindowsMuted),0,0);
   routeRow.Add(picker,1,0);
   panel.Add(routeRow);
  }
  // Only UDP-endpoint services get the public directory toggle and the endpoint editor.
  if(service.RoutingKind==VpnServiceRoutingKind.UdpEndpoint)
  {
   var directory=new WindowsToggle("Использовать публичный список серверов KCD:MP",$"ServicePublicDirectory_{service.Id}");
   directory.Toggled+=value=>Change(service.Id,setting=>setting with {IncludePublicEndpointDirectory=value});
   _directoryToggles[service.Id]=directory;
   var directoryLabel=WindowsLabel("Все активные публичные серверы KCD:MP",10,WindowsInk);
   directoryLabel.LineBreakMode=LineBreakMode.WordWrap;
   var directoryRow=new Grid {
    ColumnDefinitions={new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Auto)},
    ColumnSpacing=8
   };
   directoryRow.Add(directoryLabel,0,0);
   directoryRow.Add(directory,1,0);
   var editor=new Editor {AutoSize=EditorAutoSizeOption.TextChanges,MinimumHeightRequest=62,
    Placeholder="203.0.113.10:7781\nplay.example.org:7777",MaxLength=4000,
    FontSize=11,TextColor=WindowsInk,PlaceholderColor=WindowsDim,BackgroundColor=Microsoft.Maui.Graphics.Color.FromArgb("#081A2B"),AutomationId=$"ServiceCustomEndpoints_{service.Id}"};
   // Typing changes only the draft and schedules a debounced save. It checks _loading itself
   // because ChangeDraft does not, and unlike Change it leaves visibility alone.
   editor.TextChanged+=(_,args)=>{if(_loading)return;ChangeDraft(service.Id,setting=>setting with {CustomEndpoints=args.NewTextValue});SaveAfterTyping();};
   // Потеря фокуса гарантированно сохраняет последний текст.
   editor.Unfocused+=async(_,_)=>await SaveNowAsync();
   _editors[service.Id]=editor;
   var helper=WindowsLabel("Свои и приватные серверы, по одному в строке: IP:порт или домен:порт. Без порта используется 7777.",10,WindowsMuted);
   helper.LineBreakMode=LineBreakMode.WordWrap;
   panel.Add(directoryRow);
   panel.Add(editor);panel.Add(helper);
  }
  return panel;
 }
 public async Task ReloadAsync()
 {
  // Without a store, the panel only shows an unavailable message.
  if(_store is null) {_status.Text="Настройки маршрутов сейчас недоступны.";return;}
  // Skips the reload while a save is running or a typing delay is pending, so stored values cannot
  // overwrite unsaved edits.
  if(_saving||_typingDelay is not null) return;
  _loading=true;
  try
  {
   // The fingerprint of the loaded policy becomes the baseline that SaveDraftAsync compares
   // against.
   var policy=await _store.GetAsync();_draft=policy;_savedFingerprint=VpnServiceRoutingPolicyFingerprint.ComputeDraft(policy);_lastError=null;
   foreach(var setting in policy.Services)
   {
    if(_toggles.TryGetValue(setting.ServiceId,out var toggle))
    {
     // Toggles stay disabled when there are no routes. Only settings that have a registered toggle
     // update their picker, editor and directory toggle.
     toggle.Set(setting.Enabled);toggle.IsEnabled=_routes.Length>0;
     if(_pickers.TryGetValue(setting.ServiceId,out var picker)) picker.SelectedIndex=Array.FindIndex(_routes,route=>route.Id==setting.RouteId);
     // Prefers CustomEndpoints; otherwise builds a single address:port line with 7777 as the
     // default port. For example, address host with no port gives host:7777, and no address gives
     // empty text.
     if(_editors.TryGetValue(setting.ServiceId,out var editor)) editor.Text=setting.CustomEndpoints??(setting.EndpointAddress is null?string.Empty:$"{setting.EndpointAddress}:{setting.EndpointPort??7777}");
     // A missing IncludePublicEndpointDirectory value is shown as on.
     if(_directoryToggles.TryGetValue(setting.ServiceId,out var directory)) directory.Set(setting.IncludePublicEndpointDirectory??true);
     ShowEnabled(setting.ServiceId,setting.Enabled);
    }
   }
  }
  catch(Exception ex) {_draft=null;_lastError="Не удалось загрузить сохранённые маршруты: "+ex.Message;await WriteJournalAsync(JournalLevel.Error,"ServiceRoutingLoadFailed","Не удалось загрузить сохранённые маршруты.",ex);}
  finally {_loading=false;}
  // Runs after both success and failure, so the status reflects _lastError.
  RefreshStatus();
 }
 void ShowEnabled(string serviceId,bool enabled)
 {
  if(_details.TryGetValue(serviceId,out var details)) details.IsVisible=enabled;
  if(_stateLabels.TryGetValue(serviceId,out var state)) {state.Text=enabled?"Включён":"Выключен";state.TextColor=enabled?WindowsGreen:WindowsMuted;}
 }
 void ChangeDraft(string serviceId,Func<VpnServiceRouteSetting,VpnServiceRouteSetting> change)
 {
  // Edits made before a draft has loaded are dropped.
  if(_draft is null) return;
  // Rebuilds the Services array with each setting whose id matches exactly replaced by the changed
  // copy.
  _draft=_draft with {Services=_draft.Services.Select(setting=>setting.ServiceId==serviceId?change(setting):setting).ToArray()};
 }
 void Change(string serviceId,Func<VpnServiceRouteSetting,VpnServiceRouteSetting> change)
 {
  if(_loading||_draft is null) return;
  ChangeDraft(serviceId,change);
  // Reads back the edited Enabled value to update the details visibility and the state label.
  ShowEnabled(serviceId,_draft.Services.First(setting=>setting.ServiceId==serviceId).Enabled);
  _ = SaveNowAsync();
 }
 async void SaveAfterTyping()
 {
  // Cancelling the previous token restarts the 800 ms window, so only the last keystroke of a
  // burst saves. For example, keys at 0 and 500 ms lead to a single save at about 1300 ms.
  _typingDelay?.Cancel();var delay=_typingDelay=new CancellationTokenSource();RefreshStatus();
  try{await Task.Delay(800,delay.Token);}catch(TaskCanceledException){return;}
  await SaveNowAsync();
 }
 async Task SaveNowAsync()
 {
  // Clears any pending typing delay, because this save covers the same draft.
  _typingDelay?.Cancel();_typingDelay=null;if(_store is null||_draft is null) return;
  // If a save is already running, this only sets a flag; the running loop then saves again with
  // the newest draft.
  if(_saving) {_saveAgain=true;return;}
  _saving=true;
  try{
   do
   {
    _saveAgain=false;
    await SaveDraftAsync(_store,_draft);
   } while(_saveAgain&&_draft is not null);
  } finally {_saving=false;}
  RefreshStatus();
 }
 async Task SaveDraftAsync(IVpnServiceRoutingPolicyStore store,VpnServiceRoutingPolicy draft)
 {
  // An equal fingerprint means nothing changed since the last load or save, so there is no write
  // and no status change.
  if(VpnServiceRoutingPolicyFingerprint.ComputeDraft(draft)==_savedFingerprint) return;
  _status.Text="Сохраняю…";
  try
  {
   // Re-reads the store and replaces only services listed in _editable with their local versions,
   // keeping every other stored setting as the store now has it.
   var latest=await store.GetAsync();var edited=draft.Services.ToDictionary(setting=>setting.ServiceId,StringComparer.OrdinalIgnoreCase);
   var merged=latest with {Services=latest.Services.Select(setting=>_editable.Contains(setting.ServiceId)&&edited.TryGetValue(setting.ServiceId,out var local)?local:setting).ToArray()};
   // The new baseline is the draft's fingerprint, not the merged policy's, because the next
   // comparison is computed from the draft.
   await store.SaveAsync(merged);_savedFingerprint=VpnServiceRoutingPolicyFingerprint.ComputeDraft(draft);_lastError=null;
   // Records whether the save happened while the connection was up.
   _savedWhileConnected=await IsConnectedAsync();
   await WriteJournalAsync(JournalLevel.Information,"ServiceRoutingSaveSucceeded",$"services={merged.Services.Count}; enabled={merged.Services.Count(item=>item.Enabled)}.");
  }
  catch(Exception ex) {_lastError="Не удалось сохранить: "+ex.Message;await WriteJournalAsync(JournalLevel.Error,"ServiceRoutingSaveFailed","Не удалось сохранить маршруты.",ex);}
 }
}
}
