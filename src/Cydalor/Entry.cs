/*
 * One calendar entry as the server sends it and the window edits it. Client.Json round-trips it, so
 * every member is a settable property; start and end are "HH:mm" or "" for an all-day entry. The
 * capture fields (index … Action) are filled only in quick-capture results.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace Cydalor
{
 public class Entry
 {
  public long id{get;set;}public long rev{get;set;}public int version{get;set;}public int position{get;set;}
  public string date{get;set;}="";public string endDate{get;set;}public string title{get;set;}="";public string start{get;set;}="";public string end{get;set;}="";
  public string notes{get;set;}="";public string color{get;set;}public bool done{get;set;}public int reminder{get;set;}public int weeks{get;set;}=1;
  public string series{get;set;}public int seriesIndex{get;set;}public string priority{get;set;}public bool isCourse{get;set;}
  public string section{get;set;}public int weekNo{get;set;}public string meetingUrl{get;set;}public string meetingNumber{get;set;}
  public int index{get;set;}public Entry[] candidates{get;set;}public int? remind{get;set;}public string timeZone{get;set;}public bool? valid{get;set;}public CaptureDigest digest{get;set;}public string Action{get;set;}
  /// <summary>The notes under the name some views read; never null.</summary>
  [ScriptIgnore]public string note{get{return notes??"";}}
  /// <summary>"09:00–10:00", "09:00" without an end, "全天" without a start.</summary>
  [ScriptIgnore]public string TimeLabel{get{return IsAllDay?"全天":string.IsNullOrEmpty(end)?start:start+"–"+end;}}
  [ScriptIgnore]public bool IsAllDay{get{return string.IsNullOrEmpty(start);}}
  /// <summary>Takes every field of a capture candidate.</summary>
  public void ApplyCopy(Entry from){foreach(var p in typeof(Entry).GetProperties())if(p.CanWrite)p.SetValue(this,p.GetValue(from));}
  /// <summary>Sends the changed end and end date of this entry, guarded by its version.</summary>
  public Task<HttpResponseMessage> PatchAsync(Client owner){return owner.PatchAsync("/api/v1/entries/"+id,SmallJson.Stringify(new{values=new{end,endDate},expectedVersion=version}));}
 }
}
