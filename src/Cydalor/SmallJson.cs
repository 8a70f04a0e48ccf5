/*
 * JSON text for request bodies, and the per-process HTTP cache the /api/v1 reads go through.
 */
using System;
namespace Cydalor
{
 public static class SmallJson
 {
  public static string Stringify(object value){throw new NotImplementedException("area B");}
  public static string Escape(object value){throw new NotImplementedException("area B");}
 }
 public static class HttpCache
 {
  public static void Reset(){throw new NotImplementedException("area B");}
 }
}
