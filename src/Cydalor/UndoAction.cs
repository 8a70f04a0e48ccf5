/*
 * Undo, copy and template DTOs of the /api/v1 calls.
 */
namespace Cydalor
{
 /// <summary>The newest undoable change on the server (GET /api/v1/undo).</summary>
 public class UndoAction{public long id{get;set;}public string serial{get;set;}public string label{get;set;}}
 public class CopyPayload{public System.DateTime target{get;set;}public string key{get;set;}
  /// <summary>The body of POST /api/v1/entries/{id}/copy: the target as "yyyy-MM-dd" and the request key.</summary>
  public string ToJson(){return SmallJson.Stringify(new{target=target.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),key});}}
 public class Template{public long id{get;set;}public string name{get;set;}public string title{get;set;}public int duration{get;set;}}
}
