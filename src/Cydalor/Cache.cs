using System;
namespace Cydalor
{
 public static class Cache
 {
  public class CalendarYear{}
  public class FestivalYear{}
  public static CalendarYear ReadCalendar(int year){throw new NotImplementedException("area J");}
  public static bool Fresh(CalendarYear calendar){throw new NotImplementedException("area J");}
  public static FestivalYear ReadFestival(int year){throw new NotImplementedException("area J");}
  public static bool FestivalFresh(FestivalYear festival){throw new NotImplementedException("area J");}
  public static void WriteCalendar(int year,string text){throw new NotImplementedException("area J");}
  public static void WriteFestival(int year,string raw,long fetchedTicks,long updatedTicks,DateTime[] workdays,DateTime[] holidayKeys,string[] holidayValues){throw new NotImplementedException("area J");}
 }
}
