namespace Cydalor
{
 /// <summary>The newest undoable change on the server (GET /api/v1/undo).</summary>
 public class UndoAction{public long id{get;set;}public string serial{get;set;}public string label{get;set;}}
 public class CopyPayload{public System.DateTime target{get;set;}public string key{get;set;}public string ToJson(){throw new System.NotImplementedException("area F");}}
 public class Template{public long id{get;set;}public string name{get;set;}public string title{get;set;}public int duration{get;set;}}
}
