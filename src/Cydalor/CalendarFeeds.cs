/*
 * The yearly calendar tables FetchYear downloads: the Hong Kong Observatory's Gregorian–lunar
 * conversion tables, one text file per year, with a line per day that begins with the date
 * (2026年4月5日) and names the solar term of that day, in traditional or simplified characters.
 * Build keeps the terms; the lunar dates themselves are computed (Almanac.Lunar). Refreshes lets one
 * download per address or key run at a time; App holds the shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace Cydalor
{
 public static class CalendarFeeds
 {
  /// <summary>A publisher of the yearly tables; each address holds {0} for the year.</summary>
  public class Source{public string Name{get;set;}public string[] Addresses{get;set;}}
  public class BuildResult{public Cache.CalendarYear Calendar{get;set;}}
  public static IEnumerable<Source> Sources{get;}=new[]{new Source{Name="香港天文台",Addresses=new[]{"https://www.hko.gov.hk/tc/gts/time/calendar/text/files/T{0}c.txt","https://www.weather.gov.hk/tc/gts/time/calendar/text/files/T{0}c.txt"}}};
  public static IEnumerable<string> Candidates(int year,Source source){return source.Addresses.Select(a=>string.Format(CultureInfo.InvariantCulture,a,year));}
  static readonly Dictionary<string,string> traditional=new Dictionary<string,string>{{"驚蟄","惊蛰"},{"穀雨","谷雨"},{"小滿","小满"},{"芒種","芒种"},{"處暑","处暑"}};
  static readonly Regex line=new Regex(@"(\d{4})年(\d{1,2})月(\d{1,2})日(.*)");
  /// <summary>
  /// Reads the term of every dated line of the year. Text without any term of the year is not a
  /// table of it (an error page, another year): FormatException, so the caller tries the next address.
  /// </summary>
  public static BuildResult Build(string text,int year,Source source){
   var calendar=new Cache.CalendarYear{Year=year,FetchedOnUtc=DateTime.UtcNow};
   foreach(Match m in line.Matches(text)){
    if(int.Parse(m.Groups[1].Value)!=year)continue;
    var date=new DateTime(year,int.Parse(m.Groups[2].Value),int.Parse(m.Groups[3].Value));
    foreach(string word in m.Groups[4].Value.Split(new[]{' ','\t','\r','\u3000'},StringSplitOptions.RemoveEmptyEntries)){
     string term;if(!traditional.TryGetValue(word,out term))term=word;
     if(Array.IndexOf(Almanac.Terms,term)>=0)calendar.Terms[date]=term;
    }
   }
   if(calendar.Terms.Count==0)throw new FormatException(source.Name+"的 "+year+" 年表中没有节气");
   return new BuildResult{Calendar=calendar};
  }
  public static string Label(int year){return Sources.First().Name+" "+year+" 年表";}
  public static string Status(Cache.CalendarYear calendar){return "已更新（"+calendar.Terms.Count+" 个节气）";}
 }
 public static class Refreshes
 {
  static readonly Dictionary<string,Task<string>> running=new Dictionary<string,Task<string>>();
  /// <summary>A second call for a key whose fetch is still running shares that fetch instead of starting another.</summary>
  public static Task<string> Run(string key,Func<Task<string>> fetch){
   lock(running){
    Task<string> task;
    if(running.TryGetValue(key,out task))return task;
    running[key]=task=fetch();
    task.ContinueWith(t=>{lock(running)running.Remove(key);});
    return task;
   }
  }
 }
 public static class App
 {
  /// <summary>The tables' and the holiday JSON's client. A .txt table naming no charset is read as Big5 (code page 950), as the Observatory serves them.</summary>
  public static readonly HttpClient Http=new HttpClient(new Big5Replies{InnerHandler=new HttpClientHandler()});
  class Big5Replies:DelegatingHandler{
   protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancel){
    var reply=await base.SendAsync(request,cancel);var headers=reply.Content.Headers;
    if(request.RequestUri.AbsolutePath.EndsWith(".txt")&&headers.ContentType?.CharSet==null)headers.ContentType=new MediaTypeHeaderValue(headers.ContentType?.MediaType??"text/plain"){CharSet="big5"};
    return reply;
   }
  }
 }
}
