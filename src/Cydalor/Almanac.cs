/*
 * The day marks of the calendar: lunar date, solar term (节气) and mainland holiday or make-up day.
 * The yearly tables the window loads (CalendarFeeds, Holidays) sit in Calendars and Festivals, which
 * are the window's own calendars and festivals dictionaries. The lunar date comes from
 * ChineseLunisolarCalendar; where a year has no table, the terms come from the sun's longitude
 * (TermDay) and the holidays from the fixed festival days (内置安排).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Cydalor
{
 public static class Almanac
 {
  public static readonly Dictionary<int,Cache.CalendarYear> Calendars=new Dictionary<int,Cache.CalendarYear>();
  public static readonly Dictionary<int,Cache.FestivalYear> Festivals=new Dictionary<int,Cache.FestivalYear>();
  /// <summary>The 24 terms in calendar order, from 小寒 (sun at 285°) in early January.</summary>
  public static readonly string[] Terms={"小寒","大寒","立春","雨水","惊蛰","春分","清明","谷雨","立夏","小满","芒种","夏至","小暑","大暑","立秋","处暑","白露","秋分","寒露","霜降","立冬","小雪","大雪","冬至"};
  static readonly ChineseLunisolarCalendar lunar=new ChineseLunisolarCalendar();
  static readonly string[] months={"正","二","三","四","五","六","七","八","九","十","冬","腊"};
  static readonly string[] digits={"","一","二","三","四","五","六","七","八","九","十"};
  /// <summary>
  /// The short form is the day name (初二, 廿三), or the month name (正月, 闰六月) on the first day;
  /// the full form is month and day (正月初一). Days the lunisolar table does not cover give "".
  /// </summary>
  public static string Lunar(DateTime day,bool full){
   if(day<lunar.MinSupportedDateTime||day>lunar.MaxSupportedDateTime)return "";
   int year=lunar.GetYear(day),month=lunar.GetMonth(day),d=lunar.GetDayOfMonth(day),leap=lunar.GetLeapMonth(year);
   // In a leap year the leap month is numbered right after the month it repeats: leap 7 is 闰六月.
   string name=(leap>0&&month==leap?"闰":"")+months[(leap>0&&month>=leap?month-1:month)-1]+"月";
   string dayName=d<=10?"初"+digits[d]:d<20?"十"+digits[d-10]:d==20?"二十":d<30?"廿"+digits[d-20]:"三十";
   return full?name+dayName:d==1?name:dayName;
  }
  /// <summary>The solar term that falls on the day, or "": from the loaded table of its year, else computed.</summary>
  public static string Term(DateTime day){
   Cache.CalendarYear table;string name;
   if(Calendars.TryGetValue(day.Year,out table)&&table!=null)return table.Terms.TryGetValue(day.Date,out name)?name:"";
   // Each month holds two terms: January 小寒 and 大寒, February 立春 and 雨水, and so on.
   for(int i=2*(day.Month-1);i<2*day.Month;i++)if(TermDay(day.Year,i)==day.Date)return Terms[i];
   return "";
  }
  /// <summary>
  /// The holiday name of an off day, the name with 补班 for a make-up workday, or "". A date in any
  /// loaded table counts; a year with a table but without the date has none; other years use the
  /// fixed festival days.
  /// </summary>
  public static string Holiday(DateTime day){
   string name;
   foreach(var table in Festivals.Values)if(table!=null&&table.Holidays.TryGetValue(day.Date,out name))return table.Workdays.Contains(day.Date)?name+"补班":name;
   if(Festivals.ContainsKey(day.Year))return "";
   if(day.Month==1&&day.Day==1)return "元旦";if(day.Month==5&&day.Day==1)return "劳动节";if(day.Month==10&&day.Day==1)return "国庆节";
   if(TermDay(day.Year,6)==day.Date)return "清明节";
   string date=Lunar(day,true);
   return date=="正月初一"?"春节":date=="五月初五"?"端午节":date=="八月十五"?"中秋节":"";
  }
  /// <summary>
  /// The Beijing date on which term index (0 = 小寒) of the year begins: the moment the sun's
  /// apparent longitude reaches 285° + 15° × index, found by Newton steps. The longitude is the
  /// Earth's from the leading terms of VSOP87 (Meeus, Astronomical Algorithms, appendix III) turned
  /// round, with nutation and aberration; the moment is moved from dynamical to universal time by
  /// a rough ΔT. Within a minute or so over 1901–2100.
  /// </summary>
  public static DateTime TermDay(int year,int index){
   double target=(285+15*index)%360;
   double jd=2440587.5+(new DateTime(year,1,6).AddDays(15.2*index)-new DateTime(1970,1,1)).TotalDays;
   for(int i=0;i<6;i++){double delta=(target-SunLongitude(jd)+540)%360-180;jd+=delta*365.2422/360;}
   int y=year-2000;double deltaT=year>=2005?62.92+0.32217*y+0.005589*y*y:year>=1986?63.86+0.3345*y-0.060374*y*y:year>=1961?45.45+1.067*(year-1975):year>=1941?29+0.4*(year-1950):year>=1920?21+0.3*(year-1920):year-1900;
   return new DateTime(1970,1,1).AddDays(jd-2440587.5).AddSeconds(-deltaT).AddHours(8).Date;
  }
  static readonly double[] L0={175347046,0,0,3341656,4.6692568,6283.07585,34894,4.6261,12566.1517,3497,2.7441,5753.3849,3418,2.8289,3.5231,3136,3.6277,77713.7715,2676,4.4181,7860.4194,2343,6.1352,3930.2097,1324,0.7425,11506.7698,1273,2.0371,529.691,1199,1.1096,1577.3435,990,5.233,5884.927,902,2.045,26.298,857,3.508,398.149,780,1.179,5223.694,753,2.533,5507.553,505,4.583,18849.228,492,4.205,775.523,357,2.92,0.067,317,5.849,11790.629,284,1.899,796.298,271,0.315,10977.079,243,0.345,5486.778,206,4.806,2544.314,205,1.869,5573.143,202,2.458,6069.777,156,0.833,213.299,132,3.411,2942.463,126,1.083,20.775,115,0.645,0.98,103,0.636,4694.003,102,0.976,15720.839,102,4.267,7.114,99,6.21,2146.17,98,0.68,155.42,86,5.98,161000.69,85,1.3,6275.96,85,3.67,71430.7,80,1.81,17260.15,79,3.04,12036.46,75,1.76,5088.63,74,3.5,3154.69,74,4.68,801.82,70,0.83,9437.76,62,3.98,8827.39,61,1.82,7084.9,57,2.78,6286.6,56,4.39,14143.5,56,3.47,6279.55,52,0.19,12139.55,52,1.33,1748.02,51,0.28,5856.48,49,0.49,1194.45,41,5.37,8429.24,41,2.4,19651.05,39,6.17,10447.39,37,6.04,10213.29,37,2.57,1059.38,36,1.71,2352.87,36,1.78,6812.77,33,0.59,17789.85,30,0.44,83996.85,30,2.74,1349.87,25,3.16,4690.48};
  static readonly double[] L1={628331966747,0,0,206059,2.678235,6283.07585,4303,2.6351,12566.1517,425,1.59,3.523,119,5.796,26.298,109,2.966,1577.344,93,2.59,18849.23,72,1.14,529.69,68,1.87,398.15,67,4.41,5507.55,59,2.89,5223.69,56,2.17,155.42,45,0.4,796.3,36,0.47,775.52,29,2.65,7.11,21,5.34,0.98,19,1.85,5486.78,19,4.97,213.3,17,2.99,6275.96,16,0.03,2544.31,16,1.43,2146.17,15,1.21,10977.08,12,2.83,1748.02,12,3.26,5088.63,12,5.27,1194.45,12,2.08,4694,11,0.77,553.57,10,1.3,6286.6,10,4.24,1349.87,9,2.7,242.73,9,5.64,951.72,8,5.3,2352.87,6,2.65,9437.76,6,4.67,4690.48};
  static readonly double[] L2={52919,0,0,8720,1.0721,6283.0758,309,0.867,12566.152,27,0.05,3.52,16,5.19,26.3,16,3.68,155.42,10,0.76,18849.23,9,2.06,77713.77,7,0.83,775.52,5,4.66,1577.34,4,1.03,7.11,4,3.44,5573.14,3,5.14,796.3,3,6.05,5507.55,3,1.19,242.73,3,6.12,529.69,3,0.31,398.15,3,2.28,553.57,2,4.38,5223.69,2,3.75,0.98};
  static readonly double[] L3={289,5.844,6283.076,35,0,0,17,5.49,12566.15,3,5.2,155.42,1,4.72,3.52,1,5.3,18849.23,1,5.97,242.73};
  static readonly double[] L4={114,3.142,0,8,4.13,6283.08,1,3.84,12566.15};
  static readonly double[] L5={1,3.14,0};
  static readonly double[] R0={100013989,0,0,1670700,3.0984635,6283.07585,13956,3.05525,12566.1517,3084,5.1985,77713.7715,1628,1.1739,5753.3849,1576,2.8469,7860.4194};
  static double Series(double[] terms,double t){double sum=0;for(int i=0;i<terms.Length;i+=3)sum+=terms[i]*Math.Cos(terms[i+1]+terms[i+2]*t);return sum;}
  static double SunLongitude(double jd){
   double t=(jd-2451545.0)/365250,T=10*t,rad=Math.PI/180;
   double earth=(Series(L0,t)+t*(Series(L1,t)+t*(Series(L2,t)+t*(Series(L3,t)+t*(Series(L4,t)+t*Series(L5,t))))))/1e8,distance=Series(R0,t)/1e8;
   double omega=(125.04452-1934.136261*T)*rad,sun=(280.4665+36000.7698*T)*rad,moon=(218.3165+481267.8813*T)*rad;
   double nutation=(-17.20*Math.Sin(omega)-1.32*Math.Sin(2*sun)-0.23*Math.Sin(2*moon)+0.21*Math.Sin(2*omega))/3600;
   double lambda=earth/rad+180-0.09033/3600+nutation-20.4898/3600/distance;
   return (lambda%360+360)%360;
  }
 }
}
