/*
 * The window's preferences and the stored sign-in, kept as JSON in settings.json under the user's
 * application-data folder (Storage). A fresh Settings holds the defaults the window and --preview
 * render with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
namespace Cydalor
{
 public class Settings
 {
  public string server{get;set;}public string name{get;set;}="";public string token{get;set;}="";public string theme{get;set;}="墨绿";
  public string windowKey{get;set;}="Ctrl+Alt+H";public string contentKey{get;set;}="Ctrl+Alt+J";public string quickKey{get;set;}
  public string lastHolidayNotice{get;set;}
  public bool masked{get;set;}public bool closeToTray{get;set;}=true;public bool startHidden{get;set;}public bool showBusy{get;set;}=true;
  public bool notifyEvents{get;set;}=true;public bool showClock{get;set;}=true;public bool hideCompleted{get;set;}public bool wideMonth{get;set;}
  public bool showLunar{get;set;}=true;public bool showTerms{get;set;}=true;public bool showHolidays{get;set;}=true;public bool notifyHoliday{get;set;}=true;
  public bool docked{get;set;}public bool pinned{get;set;}public bool runtimeDataFallback{get;set;}public bool loginStart{get;set;}
  public double opacity{get;set;}=1;public double x{get;set;}=-1;public double y{get;set;}=-1;public double w{get;set;}=1100;public double h{get;set;}=720;
  public int screenX{get;set;}public int screenY{get;set;}public int widthPx{get;set;}public int heightPx{get;set;}public int year{get;set;}
  /// <summary>The data folder: settings, drafts, the agenda snapshot and downloaded updates.</summary>
  [ScriptIgnore]public string Storage{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Cydalor");}}
  public string Token(){return token??"";}
  public void SetToken(string value){token=value??"";}
  string SettingsFile{get{return Path.Combine(Storage,"settings.json");}}
  /// <summary>
  /// A missing or unreadable file gives the defaults. token is set by hand because Mono's serializer
  /// matches "token" to the method Token().
  /// </summary>
  public static Settings Load(){var s=new Settings();try{if(!File.Exists(s.SettingsFile))return s;var map=Client.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(s.SettingsFile));s=Client.Json.ConvertToType<Settings>(map);object t;s.token=map.TryGetValue("token",out t)?t as string??"":"";}catch(Exception){}return s;}
  public void Save(){Directory.CreateDirectory(Storage);File.WriteAllText(SettingsFile,Client.Json.Serialize(this));}
 }
}
