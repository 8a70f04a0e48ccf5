/*
 * The mainland public holiday table that ReadYear downloads, one JSON file per year:
 * {"year":2026,"papers":[…],"days":[{"name":"元旦","date":"2026-01-01","isOffDay":true},…]}.
 * A day with isOffDay false is a make-up workday (补班) of the holiday it names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Cydalor
{
 public static class Holidays
 {
  public class RawSource{public string RawData{get;set;}}
  public class Parsed:Cache.FestivalYear{public RawSource Source{get;set;}}
  class HolidayFile{public HolidayDay[] days{get;set;}}
  class HolidayDay{public string name{get;set;}public string date{get;set;}public bool isOffDay{get;set;}}
  /// <summary>Every listed day with its name; make-up workdays also go to Workdays. Both times are now: the table is new as of this fetch.</summary>
  public static Parsed Build(int year,string json){
   var file=Client.Json.Deserialize<HolidayFile>(json);
   var table=new Parsed{Year=year,Source=new RawSource{RawData=json},FetchedOnUtc=DateTime.UtcNow};
   table.UpdatedOnUtc=table.FetchedOnUtc;
   foreach(var d in file.days){
    var date=DateTime.ParseExact(d.date,"yyyy-MM-dd",CultureInfo.InvariantCulture);
    table.Holidays[date]=d.name;
    if(!d.isOffDay)table.Workdays.Add(date);
   }
   return table;
  }
 }
}
