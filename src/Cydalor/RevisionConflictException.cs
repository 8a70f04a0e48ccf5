using System;
namespace Cydalor
{
 /// <summary>The server refused a write made against an older revision; Server is its current state.</summary>
 public class RevisionConflictException:Exception{public RevisionConflictException(RemoteSnapshot server):base("日程已在其他设备更新。"){Server=server;}public RemoteSnapshot Server{get;private set;}}
 /// <summary>What an interrupted write turned out to be.</summary>
 public enum WriteResolution{Applied,NotApplied,Ambiguous}
}
