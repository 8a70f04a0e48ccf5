/*
 * Helpers for the /api/v1 calls that go through Client.GetAsync/PostAsync/PatchAsync.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
namespace Cydalor
{
 public static class ApiClient
 {
  public static string HumanizeError(Exception e){throw new NotImplementedException("area B");}
  public static Task<string> CurrentError(HttpResponseMessage response){throw new NotImplementedException("area B");}
  public static string InstanceQuery(Client owner){throw new NotImplementedException("area B");}
  public static CompletionRequest EntryRequest(Client owner,Entry item){throw new NotImplementedException("area B");}
 }
}
