/*
 * Replies of the calendar server: a list of entries with the term, usage and revision, the sign-in
 * reply, and the empty request body.
 */
using System.Collections.Generic;
namespace Cydalor
{
 public class Batch{public List<Entry> events{get;set;}public TermInfo term{get;set;}public long used{get;set;}public long quota{get;set;}public long revision{get;set;}public bool unchanged{get;set;}public string clock{get;set;}public string free{get;set;}public List<string> issues{get;set;}}
 public class LoginResult{public string warning{get;set;}public string token{get;set;}public string name{get;set;}}
 public class SaveOutcome{public int modified{get;set;}}
 public class DeleteOutcome{public string Content{get;set;}}
 public class EmptyBody{}
}
