/*
 * The window pieces the settings dialog, the owned windows and the update check call: applying the
 * chosen display mode, bounds, opacity and theme through SetDock, Topmost, Backdrop and
 * SelectTheme; the compact and work-area sizes, which wait for the dialog's save; dressing a plain
 * owned window as BuildDialog dresses its dialogs; the fixed update service address; and opening
 * the checked download.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rectangle = System.Drawing.Rectangle;
namespace Cydalor {
 public partial class CalendarWindow {
  /// <summary>Bounds chosen by 使用紧凑尺寸 or 铺满当前屏幕工作区, applied by the next save of that settings dialog.</summary>
  Rectangle? pendingBounds;
  void OpenStartupSetting(){try{Process.Start(new ProcessStartInfo("ms-settings:startupapps"){UseShellExecute=true});}catch(Win32Exception){MessageBox.Show(this,"请在 Windows「设置 → 应用 → 启动」中管理。","启动应用");}}
  /// <summary>
  /// level "desktop" docks into the desktop layer, "top" pins a normal window above others, "normal"
  /// is a plain window. The bounds (or the pending size chosen in the dialog) are placed through
  /// DesktopHost.Accessible; opacity repaints the backdrop. The settings are then saved.
  /// </summary>
  void ApplyWindow(string level,bool desktop,Rectangle bounds,double opacity){
   cfg.opacity=opacity;cfg.pinned=level=="top";
   if(desktop){SetDock(level=="desktop");host.Place(DesktopHost.Accessible(pendingBounds??bounds));if(Docked&&!host.CanPresent())ShowOnCurrentScreen(false);}
   pendingBounds=null;if(!Docked)Topmost=cfg.pinned;Backdrop();RememberBounds();SavePreferences();
  }
  /// <summary>Gives a window built by hand what BuildDialog gives its dialogs (its callers set the owner): font, theme resources, and the main frame disabled while it is open.</summary>
  void ApplyWindow(Window dialog){
   dialog.FontFamily=FontFamily;dialog.ShowInTaskbar=false;dialog.Resources.MergedDictionaries.Add(Resources.MergedDictionaries[0]);
   if(Docked)dialog.WindowStartupLocation=WindowStartupLocation.CenterScreen;
   dialog.Loaded+=delegate{frame.IsEnabled=false;};dialog.Closed+=delegate{frame.IsEnabled=true;};
  }
  void ApplyTheme(){SelectTheme(cfg.theme);Backdrop();}
  /// <summary>The window's minimum size (650×440) at its current place, applied when the settings are saved.</summary>
  void CompactSize(){var r=host.ReadBounds();Pending(new Rectangle(r.X,r.Y,650,440));}
  /// <summary>The working area (taskbar kept) of the screen the calendar is on, applied when the settings are saved.</summary>
  void SetWorkArea(){Pending(System.Windows.Forms.Screen.FromRectangle(host.ReadBounds()).WorkingArea);}
  /// <summary>Keeps bounds for the open settings dialog's save; closing that dialog drops them.</summary>
  void Pending(Rectangle bounds){pendingBounds=bounds;foreach(Window dialog in OwnedWindows)dialog.Closed+=delegate{pendingBounds=null;};}
  /// <summary>After a re-render, brings the calendar back within reach of its screen.</summary>
  void FitContent(){if(host==null||calendarHidden)return;var now=host.ReadBounds();var fit=DesktopHost.Accessible(now);if(fit!=now)host.Place(fit);}
  /// <summary>The background of plain owned windows, the same paper BuildDialog gives its dialogs.</summary>
  Brush Paper{get{return BrushOf("#F3F7F2");}}
  /// <summary>The update service; CheckUpdate accepts this host only.</summary>
  string Server{get{return "https://api.calendar.example";}}
  string Version{get{return VersionString;}}
  /// <summary>
  /// Opens in the browser the first address CheckUpdate left in the Tag of the update button
  /// (the about pane sits in an owned dialog of this window).
  /// </summary>
  void DownloadUpdate(){
   var url=OwnedWindows.Cast<Window>().SelectMany(Logical).OfType<Button>().Select(b=>b.Tag as IEnumerable<string>).Where(t=>t!=null).Select(t=>t.FirstOrDefault()).FirstOrDefault(u=>u!=null);
   if(url==null)return;
   try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}catch(Win32Exception){MessageBox.Show(this,"请在浏览器打开 "+url,"下载官方更新");}
  }
  static IEnumerable<object> Logical(object node){yield return node;if(node is DependencyObject d)foreach(var child in LogicalTreeHelper.GetChildren(d))foreach(var x in Logical(child))yield return x;}
 }
 public class UpdateStatus{public string version{get;set;}public string minimumVersion{get;set;}public string installerUrl{get;set;}public string portableUrl{get;set;}public string packageUrl{get;set;}public string notes{get;set;}public string downloadsUrl{get;set;}public string homepageUrl{get;set;}public DownloadPlan[] downloadPlans{get;set;}}
 public class DownloadPlan{public string name{get;set;}public string[] urls{get;set;}}
}
