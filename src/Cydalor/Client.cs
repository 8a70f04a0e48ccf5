/*
 * The HTTP client of one account on the calendar server named by cfg.server.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace Cydalor
{
 public class Client
 {
  public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
  public string Server{get;private set;}public string Token{get;set;}
  public Client(string server,string token){Server=server;Token=token;}
  /// <summary>
  /// Sends body as JSON (none when null) with the bearer token and returns the reply text; a reply
  /// other than 2xx throws with the server's message.
  /// </summary>
  public async Task<string> Call(string verb,string path,object body,byte[] file=null,string fileName=null){
   return await TextOf(await Send(verb,path,file!=null?Upload(file,fileName):Content(body)));
  }
  /// <summary>The reply text; a reply other than 2xx throws with the server's message.</summary>
  public static async Task<string> TextOf(HttpResponseMessage response){
   var text=await response.Content.ReadAsStringAsync();
   if(!response.IsSuccessStatusCode)throw new WebException(ErrorOf(text)??("服务器返回 "+(int)response.StatusCode),null,WebExceptionStatus.ProtocolError,null);
   return text;
  }
  public async Task<T> Get<T>(string verb,string path,object body){return Json.Deserialize<T>(await Call(verb,path,body));}
  public Task<HttpResponseMessage> GetAsync(string path){return Send("GET",path,null);}
  public Task<HttpResponseMessage> PostAsync(string path){return Send("POST",path,null);}
  public Task<HttpResponseMessage> PostAsync(string path,string json){return Send("POST",path,new StringContent(json,Encoding.UTF8,"application/json"));}
  public Task<HttpResponseMessage> PatchAsync(string path,string json){return Send("PATCH",path,new StringContent(json,Encoding.UTF8,"application/json"));}
  static readonly HttpClient http=new HttpClient{Timeout=TimeSpan.FromSeconds(30)};
  Task<HttpResponseMessage> Send(string verb,string path,HttpContent content){
   var request=new HttpRequestMessage(new HttpMethod(verb),Server.TrimEnd('/')+path){Content=content};
   if(!string.IsNullOrEmpty(Token))request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",Token);
   return http.SendAsync(request);
  }
  static HttpContent Content(object body){return body==null?null:new StringContent(Json.Serialize(body),Encoding.UTF8,"application/json");}
  static HttpContent Upload(byte[] file,string fileName){var form=new MultipartFormDataContent();form.Add(new ByteArrayContent(file),"file",fileName??"file");return form;}
  /// <summary>The "error" text of a JSON error reply, or null.</summary>
  public static string ErrorOf(string text){try{var map=Json.Deserialize<Dictionary<string,object>>(text);object e;return map!=null&&map.TryGetValue("error",out e)?e as string:null;}catch(Exception){return null;}}
  public Task Login(string name,string password,out string token,out string data){return SignIn("/api/login",name,password,"",out token,out data);}
  public Task Register(string name,string password,string invite,out string token,out string data){return SignIn("/api/register",name,password,invite,out token,out data);}
  /// <summary>
  /// Posts the sign-in body and waits for the reply here, since out parameters cannot be filled
  /// after an await: token is the new token and data the JSON text of the account's state (as GET
  /// /api/events gives it). A refusal or failure comes back as a faulted task with its message.
  /// </summary>
  Task SignIn(string path,string name,string password,string invite,out string token,out string data){
   token=data=null;
   try{
    var reply=Json.Deserialize<Dictionary<string,object>>(Task.Run(()=>Call("POST",path,new{platform="Windows",name,password,invite})).GetAwaiter().GetResult());
    token=reply["token"] as string;data=Json.Serialize(reply["data"]);
    return Task.FromResult(0);
   }catch(Exception e){return Task.FromException(e);}
  }
  /// <summary>
  /// POST /api/planner/save, waited for on a pool thread so the UI thread may call it; returns the
  /// reply, which carries the account state. A stale rev throws RevisionConflictException with the
  /// server's state, an error reply or a lost connection WebException.
  /// </summary>
  public string CommitSpecificWithResolver(Dictionary<string,object> request){return Task.Run(()=>Commit(request)).GetAwaiter().GetResult();}
  async Task<string> Commit(Dictionary<string,object> request){
   HttpResponseMessage response;
   try{response=await Send("POST","/api/planner/save",Content(request));}
   catch(HttpRequestException e){throw e.InnerException as WebException??new WebException(e.Message,WebExceptionStatus.ConnectFailure);}
   catch(TaskCanceledException){throw new WebException("连接超时。",WebExceptionStatus.Timeout);}
   if(response.StatusCode==HttpStatusCode.Conflict)throw new RevisionConflictException(Json.Deserialize<RemoteSnapshot>(await response.Content.ReadAsStringAsync()));
   return await TextOf(response);
  }
  /// <summary>The account's whole state (GET /api/events); known, the state the caller holds, is not sent.</summary>
  public Task<string> Events(RemoteSnapshot known){return Call("GET","/api/events",null);}
  public Task<SaveOutcome> SaveEvent(Dictionary<string,object> request){return Get<SaveOutcome>("POST","/api/planner/save",request);}
  /// <summary>Moves the entry to the trash and returns the account's state after it.</summary>
  public async Task<DeleteOutcome> DeleteEventWithResolver(long id){await Call("DELETE","/api/events/"+id,null);return new DeleteOutcome{Content=await Events(null)};}
  public Task RevokeExternalAccess(){return Call("POST","/api/mcp/revoke",new EmptyBody());}
 }
}
