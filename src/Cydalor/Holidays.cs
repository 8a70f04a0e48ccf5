using System;
using System.Collections.Generic;
namespace Cydalor
{
 public static class Holidays
 {
  public class RawSource{public string RawData{get;set;}}
  public class Parsed:Cache.FestivalYear{public RawSource Source{get;set;}public DateTime FetchedOnUtc{get;set;}public DateTime UpdatedOnUtc{get;set;}public List<DateTime> Workdays{get;set;}public Dictionary<DateTime,string> Holidays{get;set;}}
  public static Parsed Build(int year,string json){throw new NotImplementedException("area J");}
 }
}
