using System;
namespace Cydalor
{
 public static class Almanac
 {
  public static string Lunar(DateTime day,bool full){throw new NotImplementedException("area J");}
  public static string Term(DateTime day){throw new NotImplementedException("area J");}
  public static string Holiday(DateTime day){throw new NotImplementedException("area J");}
 }
}
