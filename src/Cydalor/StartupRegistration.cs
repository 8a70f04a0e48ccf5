/*
 * Manages a shortcut in the user's Startup folder that starts the calendar with the autostart
 * argument. IsEnabled reads any existing file of that name through the Shell link COM object and
 * throws if it does not point to Cydalor.exe with the expected arguments. SetEnabled calls it
 * first, so a foreign shortcut is never deleted or replaced. New shortcuts are saved under a
 * unique temporary name in the same folder and then moved or swapped into place.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;

namespace Cydalor{
 internal static class StartupRegistration{
  internal const string FileName="时屿日历.lnk",Arguments="--autostart";
  [ComImport,Guid("00021401-0000-0000-C000-000000000046")]class ShellLink{}
  [ComImport,Guid("000214F9-0000-0000-C000-000000000046"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IShellLinkW{void GetPath([Out,MarshalAs(UnmanagedType.LPWStr)]StringBuilder file,int max,IntPtr findData,uint flags);void GetIDList(out IntPtr id);void SetIDList(IntPtr id);void GetDescription([Out,MarshalAs(UnmanagedType.LPWStr)]StringBuilder text,int max);void SetDescription([MarshalAs(UnmanagedType.LPWStr)]string text);void GetWorkingDirectory([Out,MarshalAs(UnmanagedType.LPWStr)]StringBuilder text,int max);void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)]string path);void GetArguments([Out,MarshalAs(UnmanagedType.LPWStr)]StringBuilder text,int max);void SetArguments([MarshalAs(UnmanagedType.LPWStr)]string args);void GetHotkey(out short key);void SetHotkey(short key);void GetShowCmd(out int command);void SetShowCmd(int command);void GetIconLocation([Out,MarshalAs(UnmanagedType.LPWStr)]StringBuilder text,int max,out int index);void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)]string path,int index);void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)]string path,uint reserved);void Resolve(IntPtr hwnd,uint flags);void SetPath([MarshalAs(UnmanagedType.LPWStr)]string path);}
  internal static string LinkPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),FileName);
  internal static string Executable=>Assembly.GetExecutingAssembly().Location;
  internal static bool Enabled=>IsEnabled(LinkPath);
  /// <summary>
  /// Only the target's file name and the exact argument string are compared, so a shortcut that
  /// points to a Cydalor.exe in another folder still counts as enabled.
  /// </summary>
  internal static bool IsEnabled(string path){if(!File.Exists(path))return false;string target,arguments;Read(path,out target,out arguments);if(!string.Equals(Path.GetFileName(target),"Cydalor.exe",StringComparison.OrdinalIgnoreCase)||arguments!=Arguments)throw new IOException("启动文件夹已有同名的其他快捷方式，请先在 Windows 中核对，程序不会覆盖它。");return true;}
  internal static void SetEnabled(bool enabled){SetEnabled(LinkPath,Executable,enabled);}
  internal static void SetEnabled(string path,string executable,bool enabled){
   var present=IsEnabled(path);
   // Turning the shortcut off when none exists does nothing.
   if(!enabled){if(present)File.Delete(path);return;}
   executable=Path.GetFullPath(executable);
   if(!File.Exists(executable))throw new FileNotFoundException("找不到日历程序，无法设置自启动。",executable);
   if(present){string target,arguments;Read(path,out target,out arguments);
    // If the shortcut already targets this executable, it is left untouched. A different path,
    // such as a moved install, falls through and gets rewritten.
    if(string.Equals(target,executable,StringComparison.OrdinalIgnoreCase))return;}
   Directory.CreateDirectory(Path.GetDirectoryName(path));
   // The temporary file shares the target's directory, so the later Replace or Move stays within
   // one folder.
   var pending=Path.Combine(Path.GetDirectoryName(path),"Cydalor-"+Guid.NewGuid().ToString("N")+".lnk");
   var shell=new ShellLink();IShellLinkW link;
   try{link=(IShellLinkW)shell;link.SetPath(executable);link.SetArguments(Arguments);link.SetWorkingDirectory(Path.GetDirectoryName(executable));link.SetDescription("时屿日历 · 登录 Windows 时启动");link.SetIconLocation(executable,0);link.SetShowCmd(1);((System.Runtime.InteropServices.ComTypes.IPersistFile)shell).Save(pending,true);
    if(present)File.Replace(pending,path,null);else File.Move(pending,path);}
   finally{Marshal.FinalReleaseComObject(shell);if(File.Exists(pending))File.Delete(pending);}}
  /// <summary>
  /// A 32768-character buffer is used for both the target path and the arguments; it is cleared
  /// between the two reads.
  /// </summary>
  internal static void Read(string path,out string target,out string arguments){var shell=new ShellLink();try{((System.Runtime.InteropServices.ComTypes.IPersistFile)shell).Load(path,0);var link=(IShellLinkW)shell;var text=new StringBuilder(32768);link.GetPath(text,text.Capacity,IntPtr.Zero,0x4);target=text.ToString();text.Clear();link.GetArguments(text,text.Capacity);arguments=text.ToString();}finally{Marshal.FinalReleaseComObject(shell);}}}}
