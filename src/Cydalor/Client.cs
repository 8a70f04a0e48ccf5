/*
 * The HTTP client of one account on the calendar server named by cfg.server.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace Cydalor
{
 public class Client
 {
  public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
  public string Server{get;private set;}public string Token{get;set;}
  public Client(string server,string token){Server=server;Token=token;}
  public Task<T> Get<T>(string verb,string path,object body){throw new NotImplementedException("area B");}
  public Task<string> Call(string verb,string path,object body,byte[] file=null,string fileName=null){throw new NotImplementedException("area B");}
  public Task<HttpResponseMessage> GetAsync(string path){throw new NotImplementedException("area B");}
  public Task<HttpResponseMessage> PostAsync(string path){throw new NotImplementedException("area B");}
  public Task<HttpResponseMessage> PostAsync(string path,string json){throw new NotImplementedException("area B");}
  public Task<HttpResponseMessage> PatchAsync(string path,string json){throw new NotImplementedException("area B");}
  public Task Login(string name,string password,out string token,out string data){throw new NotImplementedException("area B");}
  public Task Register(string name,string password,string invite,out string token,out string data){throw new NotImplementedException("area B");}
  public string CommitSpecificWithResolver(Dictionary<string,object> request){throw new NotImplementedException("area B");}
  public Task<string> Events(RemoteSnapshot known){throw new NotImplementedException("area B");}
  public Task<SaveOutcome> SaveEvent(Dictionary<string,object> request){throw new NotImplementedException("area B");}
  public Task<DeleteOutcome> DeleteEventWithResolver(long id){throw new NotImplementedException("area B");}
  public Task RevokeExternalAccess(){throw new NotImplementedException("area B");}
 }
}
