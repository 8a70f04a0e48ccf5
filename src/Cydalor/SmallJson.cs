/*
 * JSON text for request bodies, and the reset the /api/v1 writes call for cached replies.
 */
namespace Cydalor
{
 public static class SmallJson
 {
  public static string Stringify(object value){return Client.Json.Serialize(value);}
  public static string Escape(object value){return Client.Json.Serialize(value);}
 }
 public static class HttpCache
 {
  /// <summary>
  /// Called after every /api/v1 write and on sign-out. Client keeps no replies: each GET goes to the
  /// server, so there is nothing to drop.
  /// </summary>
  public static void Reset(){}
 }
}
