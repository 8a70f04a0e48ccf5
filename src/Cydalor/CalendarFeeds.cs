using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
namespace Cydalor
{
 public static class CalendarFeeds
 {
  public class Source{}
  public class BuildResult{public Cache.CalendarYear Calendar{get;set;}}
  public static IEnumerable<Source> Sources{get{throw new NotImplementedException("area J");}}
  public static IEnumerable<string> Candidates(int year,Source source){throw new NotImplementedException("area J");}
  public static BuildResult Build(string text,int year,Source source){throw new NotImplementedException("area J");}
  public static string Label(int year){throw new NotImplementedException("area J");}
  public static string Status(Cache.CalendarYear calendar){throw new NotImplementedException("area J");}
 }
 public static class Refreshes
 {
  public static Task<string> Run(string key,Func<Task<string>> fetch){throw new NotImplementedException("area J");}
 }
 public static class App
 {
  public static readonly HttpClient Http=new HttpClient();
 }
}
