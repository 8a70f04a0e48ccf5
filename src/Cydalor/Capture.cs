/*
 * Requests and replies of quick capture and of the /api/v1 batch save.
 */
using System;
using System.Collections.Generic;
namespace Cydalor
{
 public class CaptureDigest{public bool valid{get;set;}}
 public class ConflictPair{public int index{get;set;}public string action{get;set;}public DateTime conflictStart{get;set;}public DateTime conflictEnd{get;set;}public long entryId{get;set;}}
 public class CaptureSave{public ConflictPair[] conflicts{get;set;}public UndoAction undo{get;set;}}
 public class ForceBatch{public bool ignoreConflicts{get;set;}public string key{get;set;}public Entry[] entries{get;set;}public Entry[] series{get;set;}public int reminder{get;set;}public int? remind{get;set;}public string expectedSerial{get;set;}}
 public class SaveRequest
 {
  public string action{get;set;}public string mode{get;set;}public string serial{get;set;}public bool? cross{get;set;}public ForceBatch batch{get;set;}public long movedId{get;set;}public string target{get;set;}
  public long moveId{get;set;}public int moveVersion{get;set;}public bool moveFollowing{get;set;}public Entry[] series{get;set;}public Entry item{get;set;}public bool following{get;set;}public string key{get;set;}
  public Entry[] items{get;set;}public int reminder{get;set;}public int? remind{get;set;}public bool confirmReview{get;set;}
  public string ToJson(){return Client.Json.Serialize(this);}
  /// <summary>The body of a save of the given kind: body's members with "kind" added.</summary>
  public static string Post(string kind,Client owner,object body){var map=Client.Json.Deserialize<Dictionary<string,object>>(Client.Json.Serialize(body));map["kind"]=kind;return Client.Json.Serialize(map);}
  public static string Patch(string kind,Client owner,object body){return Post(kind,owner,body);}
 }
 /// <summary>The request ApiClient.EntryRequest builds for one entry of an account.</summary>
 public class CompletionRequest{public Client owner{get;set;}public Entry item{get;set;}}
}
