using System;
using System.Threading.Tasks;
using System.Windows;
namespace Cydalor {
 public partial class CalendarWindow {
  RemoteSnapshot mergedSnapshot; string confirmedFingerprint;
  Task Sync(bool quiet){throw new NotImplementedException("area C");}
  Task Pull(){throw new NotImplementedException("area C");}
  Task Refresh(bool quiet){throw new NotImplementedException("area C");}
  Task RefreshEvents(bool quiet){throw new NotImplementedException("area C");}
  Task RefreshCalendarView(Window w=null){throw new NotImplementedException("area C");}
  void LoadRange(){throw new NotImplementedException("area C");}
  Task PollAsync(){throw new NotImplementedException("area C");}
  void ApplyRemote(string json){throw new NotImplementedException("area C");}
  void Save(){throw new NotImplementedException("area C");}
  RemoteSnapshot Apply(string json){throw new NotImplementedException("area C");}
 }
}
