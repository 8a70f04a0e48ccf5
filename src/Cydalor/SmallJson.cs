/*
 * JSON text for request bodies, and the per-process HTTP cache the /api/v1 reads go through.
 */
using System;
namespace Cydalor
{
 public static class SmallJson
 {
  public static string Stringify(object value){return Client.Json.Serialize(value);}
  public static string Escape(object value){return Client.Json.Serialize(value);}
 }
 public static class HttpCache
 {
  public static void Reset(){throw new NotImplementedException("area B");}
 }
}
