/*
 * Helpers for the /api/v1 calls that go through Client.GetAsync/PostAsync/PatchAsync.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
namespace Cydalor
{
 public static class ApiClient
 {
  /// <summary>
  /// The text shown for a failed call: the server's own message when it refused the request, a
  /// connection notice when it could not be reached or did not answer in time, else the message.
  /// </summary>
  public static string HumanizeError(Exception e){
   var web=e as WebException;
   if(web!=null&&web.Status==WebExceptionStatus.ProtocolError)return web.Message;
   if(web!=null||e is HttpRequestException||e is TaskCanceledException)return "无法连接服务器，请检查网络后重试。";
   return e.Message;
  }
  /// <summary>The server's {"error"} text of a reply, or null when it gives none.</summary>
  public static async Task<string> CurrentError(HttpResponseMessage response){return Client.ErrorOf(await response.Content.ReadAsStringAsync());}
  /// <summary>The query naming this program as the caller, the platform its sign-in sends.</summary>
  public static string InstanceQuery(Client owner){return "platform=Windows";}
  public static CompletionRequest EntryRequest(Client owner,Entry item){return new CompletionRequest{owner=owner,item=item};}
 }
}
