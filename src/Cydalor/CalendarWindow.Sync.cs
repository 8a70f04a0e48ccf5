/*
 * Sync and local state: Sync reads the account's whole state from GET /api/events with the
 * current client and Apply makes such a reply the shown state (events, term, revision, usage),
 * stores it as the local snapshot, reconciles reminders and renders. ApplyRemote("{}") signs the
 * window out to the demo calendar; Save writes the shown state to the local snapshot.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
namespace Cydalor {
 public partial class CalendarWindow {
  /// <summary>The last reply applied, and its JSON text as the server confirmed it.</summary>
  RemoteSnapshot mergedSnapshot; string confirmedFingerprint;
  /// <summary>
  /// Without a client nothing is fetched. A reply that arrives after the account changed is
  /// dropped; a 401 marks the login as expired (the status line then opens sign-in), and any other
  /// failure keeps the shown events and says so in the status line. shown puts a progress line
  /// there while the request runs.
  /// </summary>
  async Task Sync(bool shown){
   var owner=client;if(owner==null)return;
   if(shown)status.Text="正在同步…";
   string problem;
   try{
    var reply=await owner.GetAsync("/api/events");var text=await reply.Content.ReadAsStringAsync();
    if(!CurrentAccount(owner))return;
    if(reply.IsSuccessStatusCode){Apply(text);return;}
    loginExpired=reply.StatusCode==HttpStatusCode.Unauthorized;
    problem=loginExpired?"登录已过期，点此重新登录":Client.ErrorOf(text)??"服务器返回 "+(int)reply.StatusCode;
   }catch(Exception ex) when(ex is HttpRequestException||ex is TaskCanceledException){if(!CurrentAccount(owner))return;problem="暂时无法连接服务器";}
   syncLabel=(lastGoodSync==DateTime.MinValue?"":"上次同步 "+lastGoodSync.ToString("MM-dd HH:mm")+" · ")+problem;status.Text=SyncCaption();
  }
  Task Pull()=>Sync(false);
  Task Refresh(bool shown)=>Sync(shown);
  Task RefreshEvents(bool shown)=>Sync(shown);
  Task RefreshCalendarView(Window w=null)=>Sync(false);
  void LoadRange()=>_=Sync(false);
  Task PollAsync(){TimerTick(timer,EventArgs.Empty);return Task.CompletedTask;}
  /// <summary>
  /// A reply without events ("{}") means signed out: the token, client, local snapshot, usage and
  /// undo offer go, and the demo calendar is shown as at a start without a token.
  /// </summary>
  void ApplyRemote(string json){
   if(Client.Json.Deserialize<RemoteSnapshot>(json).events!=null){if(client==null||client.Token!=cfg.Token())client=new Client(cfg.server,cfg.Token());Apply(json);return;}
   ClearLocalAgenda();cfg.SetToken("");SavePreferences();client=null;mergedSnapshot=null;confirmedFingerprint=null;
   lastGoodSync=DateTime.MinValue;lastRevision=-1;usedBytes=quotaBytes=0;undoKey=null;undoShortcut.Visibility=Visibility.Collapsed;Demo();Render();
  }
  /// <summary>The demo calendar is not an account's state, so nothing is stored for it.</summary>
  void Save(){if(!preview)StoreAgenda(new Batch{events=events,term=semester,revision=lastRevision,used=usedBytes,quota=quotaBytes});}
  RemoteSnapshot Apply(string json){
   var remote=Client.Json.Deserialize<RemoteSnapshot>(json);
   events=remote.events;semester=remote.term;lastRevision=remote.revision;usedBytes=remote.used;quotaBytes=remote.quota;
   preview=false;showingSnapshot=false;loginExpired=false;lastGoodSync=DateTime.Now;syncLabel="已同步 · "+cfg.name;
   StoreAgenda(remote);ReconcileReminders();Render();
   mergedSnapshot=remote;confirmedFingerprint=json;return remote;
  }
 }
}
