/*
 * Builds a WPF page that audits installed desktop programs and Windows apps. When first loaded it
 * starts an inventory scan and a separate Windows-app scan through Async.Run, and keeps their
 * results in _apps and _store. The filter box re-renders both lists on every change, while the
 * channel chips narrow only the desktop list through the shared _channel value. Row buttons either
 * contain a program through ContainFlow, or revoke and restore camera, microphone and location
 * access and then rescan the Windows-app list.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Linq;
using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Threading;
namespace JalsaNex;
// 1.9.1-beta: Ревизор приложений — установленные программы и их каналы
// (сеть, автозапуск, службы, задачи; камера/микрофон/геолокация у приложений Windows).
// Большая работа в фоне.
class AppsPage:Grid{
/// <summary>
/// _narrow is true while the owner window is under 900 pixels wide; Row reads it to stack its
/// buttons vertically.
/// </summary>
readonly Window _owner;readonly StackPanel _list=new StackPanel();
readonly TextBlock _status=new TextBlock{FontFamily=Theme.Font,FontSize=13,Foreground=Theme.Dim,TextWrapping=TextWrapping.Wrap};bool _narrow;
/// <summary>
/// _apps stays null until an inventory scan succeeds. Render does nothing while it is null, and the
/// Loaded handler uses it to decide whether to scan.
/// </summary>
readonly TextBox _filter;List<InstalledApp>? _apps;string _channel;readonly WrapPanel _chips=new WrapPanel{Margin=new Thickness(0,4,0,0)};
readonly StackPanel _storeList=new StackPanel();
readonly TextBlock _storeStatus=new TextBlock{FontFamily=Theme.Font,FontSize=12.5,Foreground=Theme.Dim,TextWrapping=TextWrapping.Wrap};
/// <summary>
/// Null until StoreApps.Scan succeeds; RenderStore returns early while it is null.
/// </summary>
List<StoreApp>? _store;
public AppsPage(Window owner){_owner=owner;_channel="";
var root=new StackPanel{Margin=new Thickness(16,16,16,16)};
root.Children.Add(UI.PageTitle("Монитор приложений"));
root.Children.Add(UI.PageSub("Установленные программы и их каналы. «Шумные» — сверху."));
var bar=new DockPanel{Margin=new Thickness(0,0,0,8)};
var refresh=Theme.Btn("Обновить список","ghost");refresh.Click+=(s,e)=>Scan();
DockPanel.SetDock(refresh,Dock.Left);refresh.Margin=new Thickness(0,0,10,0);bar.Children.Add(refresh);
_filter=new TextBox{FontFamily=Theme.Font,FontSize=13,Foreground=Theme.Ink,Background=Theme.Bg2,
BorderBrush=Theme.LineStrong,BorderThickness=new Thickness(1),Padding=new Thickness(12,8,12,8),CaretBrush=Theme.Ink,MinWidth=260,VerticalContentAlignment=VerticalAlignment.Center};
var fgrid=new Grid();fgrid.Children.Add(_filter);
var hint=new TextBlock{Text=Lang.T("Поиск: название или издатель"),FontFamily=Theme.Font,FontSize=13,Foreground=Theme.Dim,Margin=new Thickness(14,0,0,0),VerticalAlignment=VerticalAlignment.Center,IsHitTestVisible=false};
fgrid.Children.Add(hint);
// Each keystroke rebuilds both lists. The hint overlay is not hit-testable, so clicks reach the
// box beneath, and it shows only while the box is empty.
_filter.TextChanged+=(s,e)=>{hint.Visibility=_filter.Text.Length==0?Visibility.Visible:Visibility.Collapsed;Render();RenderStore();};
bar.Children.Add(fgrid);root.Children.Add(bar);
AutomationProperties.SetName(_filter,Lang.T("Поиск: название или издатель"));
BuildChips();root.Children.Add(_chips);
_status.Margin=new Thickness(0,6,0,14);root.Children.Add(_status);root.Children.Add(_list);
root.Children.Add(new TextBlock{Text=Lang.T("ПРИЛОЖЕНИЯ WINDOWS"),FontFamily=Theme.Font,FontSize=12,FontWeight=FontWeights.Bold,Foreground=Theme.Muted,Margin=new Thickness(2,26,0,6)});
root.Children.Add(new TextBlock{Text=Lang.T("Из Microsoft Store и предустановленные. Сверху — с доступом к камере, микрофону или геолокации."),
 FontFamily=Theme.Font,FontSize=12,Foreground=Theme.Dim,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(2,0,0,10)});
_storeStatus.Margin=new Thickness(2,0,0,10);root.Children.Add(_storeStatus);
root.Children.Add(_storeList);
Children.Add(UI.Scroll(root));
// Loaded can fire again when the page is re-shown. The null check rescans only if no scan has
// succeeded yet, so a failed scan is retried on the next load.
Loaded+=(s,e)=>{if(_apps==null)Scan();};
// The initial value comes from the requested Width; later values use ActualWidth. Only crossing
// the 900 threshold triggers a re-render, and only the desktop list is redrawn because store rows
// ignore _narrow.
if(owner!=null){_narrow=owner.Width<900;
owner.SizeChanged+=(s,e)=>{bool n=owner.ActualWidth<900;if(n!=_narrow){_narrow=n;Render();}};}
}
void Scan(){_list.Children.Clear();_status.Text=Lang.T("Сканирование…");
// The progress callback passes each item name through Dispatcher.Invoke so the status text is set
// on the UI thread.
Async.Run(()=>AppInventory.Scan(n=>Dispatcher.Invoke(()=>_status.Text=Lang.T("Проверяю: ")+n)),this,apps=>{
_apps=apps;
// 1.9.6-beta: снимочный режим — фильтр и канал задаются заранее.
if(MainWindow.ShotMode&&(MainWindow.ShotQuery.Length>0||MainWindow.ShotOption.Length>0)){
 // IndexOf must be greater than 0, so a missing option (-1) and the first channel (index 0) are
 // both ignored. BuildChips then redraws the chips so the preset channel is highlighted.
 if(Array.IndexOf(ListFilter.AppChannels,MainWindow.ShotOption)>0){_channel=MainWindow.ShotOption;BuildChips();}
 _filter.Text=MainWindow.ShotQuery;}
Render();},err=>{_list.Children.Clear();_status.Text=Lang.T("Сканирование не удалось: ")+err;});
// Started alongside the inventory scan and independent of it, so a Windows-app failure only
// affects _storeStatus.
ScanStore();
}
void ScanStore()
{
 _storeList.Children.Clear();
 _storeStatus.Text=Lang.T("Читаю список приложений Windows…");
 Async.Run(()=>StoreApps.Scan(),this,list=>
 {
 _store=list;RenderStore();
 },err=>{_storeStatus.Text=Lang.T("Список приложений Windows получить не удалось: ")+err;});
}
void RenderStore()
{
 _storeList.Children.Clear();
 if(_store==null)return;
 int withAllow=0,denied=0;
 // An explicit allow takes precedence over all-denied. Apps in neither bucket are not counted,
 // e.g. 40 apps with 3 allowed and 5 denied leaves 32 unlisted in the summary.
 foreach(var s in _store){if(s.AnyExplicitAllow)withAllow++;else if(s.AllDenied)denied++;}
 _storeStatus.Text=Lang.T("Приложений Windows: ")+_store.Count+Lang.T("; доступ выдан явно: ")+withAllow
  +Lang.T("; запрещено полностью: ")+denied
  +Lang.T(". У остальных записи нет — действует общая настройка Windows, а она по умолчанию разрешает.");
 string q=_filter.Text.Trim();
 int shown=0;
 foreach(var a in _store)
 {
  // Matches the display name or the publisher, case-insensitively in the current culture; a null
  // publisher is compared as an empty string.
  if(q.Length>0&&a.Display.IndexOf(q,StringComparison.CurrentCultureIgnoreCase)<0
     &&(a.Publisher??"").IndexOf(q,StringComparison.CurrentCultureIgnoreCase)<0)continue;
  // Без фильтра системные приложения показываем только с явно выданным доступом — иначе десятки строк шума.
  if(q.Length==0&&a.System&&!a.AnyExplicitAllow)continue;
  // The post-increment compares before adding, so rows are added while shown is 0 through 200.
  // That gives 201 rows; on the 202nd match shown is 201 and the loop stops.
  if(shown++>200)break;
  _storeList.Children.Add(StoreRow(a));
 }
 // shown counts only apps that passed both filters, so this message also covers an unfiltered list
 // in which every app is a system app without an explicit allow.
 if(shown==0)_storeList.Children.Add(new TextBlock{Text=Lang.T("Ничего не найдено."),FontFamily=Theme.Font,FontSize=12.5,Foreground=Theme.Dim});
}
FrameworkElement StoreRow(StoreApp a)
{
 var body=new StackPanel();var card=Theme.Card(body,new Thickness(16,12,16,12));card.Margin=new Thickness(0,0,0,8);
 var r=new DockPanel();
 // A null result means no sensor channel is open. It decides both whether the revoke button
 // appears and which status line and colour are used.
 var channels=StoreApps.Channels(a);
 // 1.9.30-beta: кнопки закреплены за правый край строки.
 var acts=new StackPanel{Orientation=Orientation.Horizontal};DockPanel.SetDock(acts,Dock.Right);
 // Restore appears only when StoreApps reports a saved record for this app. After either action
 // ScanStore reloads everything, so the row reflects the new permissions.
 if(StoreApps.HasOurRecord(a))
 {
  var ret=Theme.Btn("Вернуть доступ","ghost");
  ret.Click+=(s,e)=>{string error;bool ok=StoreApps.RestoreSensors(a,out error);
   Dialogs.Info(_owner,a.Display,new[]{ok?Lang.T("Исходные разрешения возвращены."):Lang.T("Не удалось вернуть: ")+error});ScanStore();};
  acts.Children.Add(ret);
 }
 if(channels!=null)
 {
  // The 8-pixel gap is applied only when a restore button already sits to the left.
  var rev=Theme.Btn("Отозвать доступ","ghost",Theme.Warn);rev.Margin=new Thickness(acts.Children.Count>0?8:0,0,0,0);
  rev.Click+=(s,e)=>{string error;bool ok=StoreApps.RevokeSensors(a,out error);
   Dialogs.Info(_owner,a.Display,new[]{ok?Lang.T("Доступ к камере, микрофону и геолокации отозван. Вернуть можно кнопкой «Вернуть доступ» на этой же строке.")
    :Lang.T("Не удалось отозвать: ")+error});ScanStore();};
  acts.Children.Add(rev);
 }
 // Adding the right-docked actions first lets the last child, the text column, fill the remaining
 // width.
 r.Children.Add(acts);
 var left=new StackPanel();
 left.Children.Add(new TextBlock{Text=a.Display,FontFamily=Theme.Font,FontSize=13.5,FontWeight=FontWeights.Bold,Foreground=Theme.Ink,TextWrapping=TextWrapping.Wrap});
 string kind=a.System?Lang.T("компонент Windows"):Lang.T("приложение Store");
 // Colour encodes the state: Warn for an explicit allow, Muted for access that is available
 // without one, Dim when everything is denied.
 left.Children.Add(new TextBlock{Text=kind+(channels!=null?Lang.T(" · доступно: ")+channels:Lang.T(" · камера, микрофон и геолокация запрещены")),
  FontFamily=Theme.Font,FontSize=12,TextWrapping=TextWrapping.Wrap,
  Foreground=channels!=null?(a.AnyExplicitAllow?Theme.Warn:Theme.Muted):Theme.Dim,Margin=new Thickness(0,3,0,0)});
 r.Children.Add(left);
 body.Children.Add(r);
 return card;
}
void Render()
{
 if(_apps==null)return;
 string q=(_filter.Text??"").Trim();
 // Matching on text and the selected channel is delegated entirely to ListFilter.App, which
 // receives the app's network, autostart, service and task flags.
 var shown=_apps.Where(a=>ListFilter.App(a.Name,a.Publisher,a.NetworkNow,a.HasAutostart,a.ServiceCount,
  a.TaskCount,q,_channel)).ToList();
 _list.Children.Clear();
 // Счётчик видимости. 1.9.5-beta.
 _status.Text=Lang.T("Приложений: ")+_apps.Count+(q.Length>0||_channel.Length>0?Lang.T(" · показано: ")+shown.Count:"")
  +Lang.T(". Принадлежность каналов определяется по папке установки.");
 // All visible rows go into one UI.Section; nothing is added when the filter leaves none.
 if(shown.Count>0)_list.Children.Add(UI.Section(shown.Select(a=>Row(a)).ToList()));
 // The not-found hint needs at least one scanned app; an empty inventory leaves the list blank and
 // the status shows zero.
 if(shown.Count==0&&_apps.Count>0)
  _list.Children.Add(new TextBlock{Text=Lang.T("Ничего не найдено. Измените запрос или снимите фильтр."),
   FontFamily=Theme.Font,FontSize=13,Foreground=Theme.Dim,Margin=new Thickness(2,4,0,8)});
}
void BuildChips()
{
 _chips.Children.Clear();
 // Labels pair with ListFilter.AppChannels by index, so this array needs at least as many entries
 // as AppChannels.
 var labels=new[]{"Все","Сейчас в сети","Автозапуск","Службы","Задачи планировщика"};
 for(int i=0;i<ListFilter.AppChannels.Length;i++)
 {
 var key=ListFilter.AppChannels[i];bool on=key==_channel;
 var txt=new TextBlock{Text=Lang.T(labels[i]).ToUpperInvariant(),FontFamily=Theme.Font,FontSize=11,FontWeight=FontWeights.Medium,
  Foreground=on?Theme.Bg:Theme.Muted};
 // 1.9.4-beta: чип — Border + клик + клавиатура + видимый фокус.
 var chip=new Border{Background=on?Theme.Accent:Brushes.Transparent,BorderBrush=on?Theme.Accent:Theme.LineStrong,
  BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(14),
  Padding=new Thickness(12,6,12,6),Margin=new Thickness(0,0,8,6),Child=txt,MinHeight=28,
  Focusable=true,Cursor=Cursors.Hand};
 AutomationProperties.SetName(chip,Lang.T(labels[i]));
 // Picking rebuilds every chip so that only the chosen one is drawn filled, then re-renders the
 // desktop list.
 Action pick=()=>{_channel=key;BuildChips();Render();};
 chip.MouseLeftButtonUp+=(s,e)=>pick();
 chip.KeyDown+=(s,e)=>{if(e.Key==Key.Enter||e.Key==Key.Space){pick();e.Handled=true;}};
 chip.GotKeyboardFocus+=(s,e)=>chip.BorderBrush=Theme.Ink;
 // On losing focus the border goes back to the accent or the plain line, depending on whether this
 // chip is the current selection.
 chip.LostKeyboardFocus+=(s,e)=>chip.BorderBrush=(key==_channel?Theme.Accent:Theme.LineStrong);
 _chips.Children.Add(chip);}
}
FrameworkElement Row(InstalledApp a)
{
 var g=new Grid();
 // The star column holds the text and takes the free width; the auto column sizes to the buttons.
 g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
 g.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
 var left=new StackPanel{Margin=new Thickness(0,0,16,0)};
 var line=new StackPanel{Orientation=Orientation.Horizontal};
 line.Children.Add(new TextBlock{Text=a.Name,FontFamily=Theme.Font,FontSize=14,FontWeight=FontWeights.Medium,Foreground=Theme.Ink,VerticalAlignment=VerticalAlignment.Center});
 if(a.Publisher.Length>0)line.Children.Add(new TextBlock{Text=a.Publisher,FontFamily=Theme.Font,FontSize=11.5,Foreground=Theme.Dim,
  VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(10,0,0,0)});
 left.Children.Add(line);
 left.Children.Add(new TextBlock{Text=ListFilter.DisplayPath(a.InstallDir),FontFamily=Theme.Font,FontSize=11,Foreground=Theme.Dim,
  Margin=new Thickness(0,2,0,6),TextTrimming=TextTrimming.CharacterEllipsis});
 var pills=new WrapPanel();
 if(a.NetworkNow)pills.Children.Add(WrapPill(UI.Pill("TCP-соединение наблюдалось",Theme.Warn)));
 if(a.HasAutostart)pills.Children.Add(WrapPill(UI.Pill("автозапуск",Theme.Warn)));
 if(a.ServiceCount>0)pills.Children.Add(WrapPill(UI.Pill(SvcText(a.ServiceCount),Theme.Warn)));
 if(a.TaskCount>0)pills.Children.Add(WrapPill(UI.Pill(a.TaskCount+Lang.T(" задач планировщика"),Theme.Muted)));
 if(a.SensorsDenied)pills.Children.Add(WrapPill(UI.Pill("сенсоры закрыты",Theme.Mint)));
 // Shown when none of the five channel pills applied.
 if(pills.Children.Count==0)pills.Children.Add(WrapPill(UI.Pill("каналы не обнаружены этим сканированием",Theme.Muted)));
 left.Children.Add(pills);
 Grid.SetColumn(left,0);g.Children.Add(left);
 var right=new StackPanel{Orientation=_narrow?Orientation.Vertical:Orientation.Horizontal,
  VerticalAlignment=VerticalAlignment.Center};
 if(a.MainExe!=null)
 {
  var contain=Theme.Btn("В контейнер","ghost");
  // Narrow layout puts the gap below the button instead of to its right.
  contain.Margin=_narrow?new Thickness(0,0,0,6):new Thickness(0,0,8,0);
  contain.Click+=(s,e)=>{
   // Nothing changes unless the user confirms; the dialog names the executable that will be
   // contained.
   if(!Dialogs.Confirm(_owner,Lang.T("Поместить «")+a.Name+Lang.T("» в контейнер?"),Lang.T("Правила брандмауэра отрежут сеть, доступ к камере, микрофону и геолокации будет отозван — до кнопки «Выпустить» на странице контейнера.")+"\n\n"+a.MainExe,"В контейнер"))return;
   ContainFlow.Run(this,_owner,a.MainExe,null);
  };
  right.Children.Add(contain);
 }
 // The install path is quoted so folders with spaces open correctly; any launch failure is
 // swallowed.
 var folder=Theme.Btn("Папка","ghost");folder.Click+=(s,e)=>{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe","\""+a.InstallDir+"\"")
  {UseShellExecute=true});}catch{}};
 right.Children.Add(folder);
 Grid.SetColumn(right,1);g.Children.Add(right);
 return new Border{Background=Theme.Bg2,BorderBrush=Theme.Line,BorderThickness=new Thickness(1),
  CornerRadius=new CornerRadius(12),Padding=new Thickness(16,12,16,12),Margin=new Thickness(0,0,0,8),Child=g};
}
/// <summary>
/// In Russian, 1 gets the singular, 2 to 4 the paucal form and everything else the genitive plural,
/// e.g. 3 → "3 службы", 12 → "12 служб"; English uses only singular or plural.
/// </summary>
static string SvcText(int n)
{
 if(Lang.En)return n==1?"1 service":n+" services";
 if(n==1)return"1 служба";if(n>=2&&n<=4)return n+" службы";return n+" служб";
}
/// <summary>
/// Gives every pill the same right and bottom spacing inside the WrapPanel.
/// </summary>
System.Windows.FrameworkElement WrapPill(Border p){p.Margin=new Thickness(0,0,8,4);return p;}
}
