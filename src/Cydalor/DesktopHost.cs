/*
 * Hosts a WPF visual either in the main window or as a child window of the Explorer desktop icon
 * view, and keeps its rectangle within the screen's working area. Attach finds the icon view,
 * creates a child HwndSource under it, positions and shows it, then checks with CanPresent that
 * the calendar can actually be seen; any failure disposes the child and rethrows. Place,
 * ReadBounds and Show all act on Handle, which is the child while docked and the main window
 * otherwise. The child field is the only state, and Dispose clears it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Point = System.Windows.Point;
using DrawingPoint = System.Drawing.Point;
using FormsScreen = System.Windows.Forms.Screen;

namespace Cydalor{internal sealed class DesktopHost:IDisposable{const int WS_CHILD=0x40000000,WS_CLIPSIBLINGS=0x04000000,WS_EX_TOOLWINDOW=0x80,NoActivate=0x10;readonly IntPtr main;HwndSource child;delegate bool EnumProc(IntPtr handle,IntPtr arg);[DllImport("user32.dll")]static extern bool EnumWindows(EnumProc cb,IntPtr arg);[DllImport("user32.dll",CharSet=CharSet.Unicode)]static extern IntPtr FindWindowEx(IntPtr parent,IntPtr after,string type,string name);[DllImport("user32.dll")]static extern IntPtr GetShellWindow();[DllImport("user32.dll")]static extern uint GetWindowThreadProcessId(IntPtr handle,out uint pid);[DllImport("user32.dll")]static extern IntPtr GetParent(IntPtr handle);[DllImport("user32.dll")]static extern IntPtr ChildWindowFromPointEx(IntPtr parent,DrawingPoint pt,uint flags);[DllImport("user32.dll")]internal static extern bool IsWindowVisible(IntPtr handle);[DllImport("user32.dll")]internal static extern IntPtr GetForegroundWindow();[DllImport("user32.dll")]internal static extern bool SetForegroundWindow(IntPtr handle);[DllImport("user32.dll")]internal static extern bool ShowWindow(IntPtr handle,int cmd);[DllImport("user32.dll",SetLastError=true)]static extern bool SetWindowPos(IntPtr handle,IntPtr after,int x,int y,int w,int h,uint flags);[DllImport("user32.dll",SetLastError=true)]static extern bool ScreenToClient(IntPtr parent,ref DrawingPoint pt);[StructLayout(LayoutKind.Sequential)]struct Bounds{public int left,top,right,bottom;}[DllImport("user32.dll",SetLastError=true)]static extern bool GetWindowRect(IntPtr handle,out Bounds bounds);[DllImport("user32.dll",SetLastError=true)]internal static extern bool RegisterHotKey(IntPtr handle,int id,uint mods,uint key);[DllImport("user32.dll")]internal static extern bool UnregisterHotKey(IntPtr handle,int id);[DllImport("user32.dll",CharSet=CharSet.Unicode)]internal static extern int RegisterWindowMessage(string text);[DllImport("user32.dll")]internal static extern bool PostMessage(IntPtr handle,int msg,IntPtr w,IntPtr l);
/// <summary>
/// A disposed source counts as undocked, so callers fall back to the main window even if child was
/// not cleared.
/// </summary>
public bool Docked=>child!=null&&!child.IsDisposed;
internal const int WmHotkey=0x0312;
public IntPtr Handle=>Docked?child.Handle:main;
public DesktopHost(IntPtr mainWindow){main=mainWindow;}
/// <summary>
/// The shell window's process is taken to be Explorer; if it has no such window, the zero handle is
/// returned at once.
/// </summary>
internal static IntPtr FindIconView(){uint explorer;var found=IntPtr.Zero;if(GetWindowThreadProcessId(GetShellWindow(),out explorer)==0)return found;
 // Only top-level windows owned by that process are checked; the first visible SHELLDLL_DefView
 // that holds a SysListView32 wins, and returning false stops the enumeration.
 EnumWindows((top,unused)=>{uint pid;GetWindowThreadProcessId(top,out pid);if(pid!=explorer)return true;var view=FindWindowEx(top,IntPtr.Zero,"SHELLDLL_DefView",null);if(view==IntPtr.Zero||!IsWindowVisible(view)||FindWindowEx(view,IntPtr.Zero,"SysListView32",null)==IntPtr.Zero)return true;found=view;return false;},IntPtr.Zero);return found;}
internal Rectangle ReadBounds(){Bounds b;if(!GetWindowRect(Handle,out b))throw new Win32Exception();return Rectangle.FromLTRB(b.left,b.top,b.right,b.bottom);}
/// <summary>
/// Grows the rectangle to at least 650×440 but never beyond the working area, then shifts it
/// inside. Example: working area 1920×1040 at the origin, rect 100×100 at (1900,1000) becomes
/// 650×440 at (1270,600).
/// </summary>
internal static Rectangle Accessible(Rectangle rect){var work=FormsScreen.FromRectangle(rect).WorkingArea;
 var wide=Math.Min(work.Width,Math.Max(Math.Min(650,work.Width),rect.Width));var high=Math.Min(work.Height,Math.Max(Math.Min(440,work.Height),rect.Height));
 return new Rectangle(Math.Max(work.Left,Math.Min(rect.Left,work.Right-wide)),Math.Max(work.Top,Math.Min(rect.Top,work.Bottom-high)),wide,high);}
internal void Place(Rectangle screenRect){var point=screenRect.Location;
 // A child window is positioned in its parent's client coordinates, so the screen point is
 // converted first while docked.
 if(Docked&&!ScreenToClient(GetParent(Handle),ref point))throw new Win32Exception();
 // The undocked case adds one more flag to the no-activate flag.
 var flags=(uint)(NoActivate|(Docked?0:4));
 if(!SetWindowPos(Handle,IntPtr.Zero,point.X,point.Y,screenRect.Width,screenRect.Height,flags))throw new Win32Exception();}
internal void Attach(Visual root,Rectangle bounds){var iconView=FindIconView();
 if(iconView==IntPtr.Zero)throw new InvalidOperationException("找不到 Windows 桌面图标层。请在资源管理器桌面可用时重试。");
 // The child is created directly under the icon view with per-pixel transparency, so the desktop
 // shows through the empty areas.
 var parameters=new HwndSourceParameters("时屿日历 · 桌面"){ParentWindow=iconView,WindowStyle=WS_CHILD|WS_CLIPSIBLINGS,ExtendedWindowStyle=WS_EX_TOOLWINDOW,UsesPerPixelTransparency=true,Width=bounds.Width,Height=bounds.Height};
 // Manual sizing keeps the size from Place instead of letting the content resize the window.
 try{child=new HwndSource(parameters);child.SizeToContent=SizeToContent.Manual;child.CompositionTarget.BackgroundColor=Colors.Transparent;child.RootVisual=root;Place(bounds);Show(true);
  // The catch disposes the half-built child, so after a failure Docked is false and Handle points
  // to the main window again.
  if(!CanPresent())throw new InvalidOperationException("桌面图标层无法显示日历。");}catch{Dispose();throw;}}
/// <summary>
/// Presenting fails if the icon view was recreated or replaced, because the parent must still equal
/// the current FindIconView result.
/// </summary>
internal bool CanPresent(){if(!Docked||!IsWindowVisible(child.Handle))return false;var parent=GetParent(child.Handle);if(parent==IntPtr.Zero||parent!=FindIconView())return false;
 Bounds b;if(!GetWindowRect(child.Handle,out b))return false;var rect=Rectangle.FromLTRB(b.left,b.top,b.right,b.bottom);
 // At least 32×32 pixels must lie inside the working area of the screen the window is on.
 var visible=Rectangle.Intersect(rect,FormsScreen.FromRectangle(rect).WorkingArea);if(visible.Width<32||visible.Height<32)return false;
 // A hit test at the centre of the visible part must find this child, so the check fails when a
 // sibling window covers that point.
 var center=new DrawingPoint(visible.Left+visible.Width/2,visible.Top+visible.Height/2);return ScreenToClient(parent,ref center)&&ChildWindowFromPointEx(parent,center,7)==child.Handle;}
internal void Show(bool value){if(Docked)ShowWindow(child.Handle,value?8:0);}
/// <summary>
/// The root visual is detached before disposal so that this source no longer holds it; repeated
/// calls only set child to null again.
/// </summary>
public void Dispose(){if(Docked){child.RootVisual=null;child.Dispose();}child=null;}}}
