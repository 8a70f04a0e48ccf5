/*
 * The yearly almanac tables kept on this computer, one file per year and kind under the data folder
 * (Settings.Storage\almanac): calendar-YYYY.txt holds the downloaded calendar text as fetched, and
 * festival-YYYY.json the parsed holiday table with its raw text and times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace Cydalor
{
 public static class Cache
 {
  /// <summary>One year of solar terms (date → simplified term name) and when it was fetched.</summary>
  public class CalendarYear{public int Year{get;set;}public DateTime FetchedOnUtc{get;set;}public Dictionary<DateTime,string> Terms{get;set;}=new Dictionary<DateTime,string>();}
  /// <summary>One year of holidays: every listed day with its name, and which of them are make-up workdays.</summary>
  public class FestivalYear{public int Year{get;set;}public DateTime FetchedOnUtc{get;set;}public DateTime UpdatedOnUtc{get;set;}public List<DateTime> Workdays{get;set;}=new List<DateTime>();public Dictionary<DateTime,string> Holidays{get;set;}=new Dictionary<DateTime,string>();}
  class FestivalFile{public int year{get;set;}public string raw{get;set;}public long fetched{get;set;}public long updated{get;set;}public long[] workdays{get;set;}public long[] keys{get;set;}public string[] values{get;set;}}
  /// <summary>The folder of the cached tables; the same data folder Settings uses.</summary>
  public static string Folder=Path.Combine(new Settings().Storage,"almanac");
  static readonly TimeSpan calendarAge=TimeSpan.FromDays(30),festivalAge=TimeSpan.FromDays(7);
  static string CalendarFile(int year){return Path.Combine(Folder,"calendar-"+year+".txt");}
  static string FestivalPath(int year){return Path.Combine(Folder,"festival-"+year+".json");}
  /// <summary>The cached calendar of the year parsed again, its fetch time the file's; null if none or unreadable.</summary>
  public static CalendarYear ReadCalendar(int year){
   try{var calendar=CalendarFeeds.Build(File.ReadAllText(CalendarFile(year)),year,CalendarFeeds.Sources.First()).Calendar;calendar.FetchedOnUtc=File.GetLastWriteTimeUtc(CalendarFile(year));return calendar;}
   catch(Exception){return null;}
  }
  public static bool Fresh(CalendarYear calendar){return DateTime.UtcNow-calendar.FetchedOnUtc<calendarAge;}
  public static FestivalYear ReadFestival(int year){
   try{
    var file=Client.Json.Deserialize<FestivalFile>(File.ReadAllText(FestivalPath(year)));
    var festival=new FestivalYear{Year=file.year,FetchedOnUtc=new DateTime(file.fetched,DateTimeKind.Utc),UpdatedOnUtc=new DateTime(file.updated,DateTimeKind.Utc),Workdays=file.workdays.Select(t=>new DateTime(t)).ToList()};
    for(int i=0;i<file.keys.Length;i++)festival.Holidays[new DateTime(file.keys[i])]=file.values[i];
    return festival;
   }catch(Exception){return null;}
  }
  public static bool FestivalFresh(FestivalYear festival){return DateTime.UtcNow-festival.FetchedOnUtc<festivalAge;}
  public static void WriteCalendar(int year,string text){Directory.CreateDirectory(Folder);File.WriteAllText(CalendarFile(year),text);}
  public static void WriteFestival(int year,string raw,long fetchedTicks,long updatedTicks,DateTime[] workdays,DateTime[] holidayKeys,string[] holidayValues){
   Directory.CreateDirectory(Folder);
   File.WriteAllText(FestivalPath(year),Client.Json.Serialize(new FestivalFile{year=year,raw=raw,fetched=fetchedTicks,updated=updatedTicks,workdays=workdays.Select(d=>d.Ticks).ToArray(),keys=holidayKeys.Select(d=>d.Ticks).ToArray(),values=holidayValues}));
  }
 }
}
