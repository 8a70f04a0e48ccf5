using System;
using System.Windows;
using System.Windows.Media;
namespace Cydalor {
 public partial class CalendarWindow {
  void OpenStartupSetting(){throw new NotImplementedException("area K");}
  void ApplyWindow(string level,bool desktop,System.Drawing.Rectangle bounds,double opacity){throw new NotImplementedException("area K");}
  void ApplyWindow(Window dialog){throw new NotImplementedException("area K");}
  void ApplyTheme(){throw new NotImplementedException("area K");}
  void CompactSize(){throw new NotImplementedException("area K");}
  void SetWorkArea(){throw new NotImplementedException("area K");}
  bool FitContent(){throw new NotImplementedException("area K");}
  Brush Paper{get{throw new NotImplementedException("area K");}}
  string Server{get{throw new NotImplementedException("area K");}}
  string Version{get{return VersionString;}}
  void DownloadUpdate(){throw new NotImplementedException("area K");}
 }
 public class UpdateStatus{public string version{get;set;}public string minimumVersion{get;set;}public string installerUrl{get;set;}public string portableUrl{get;set;}public string packageUrl{get;set;}public string notes{get;set;}public string downloadsUrl{get;set;}public string homepageUrl{get;set;}public DownloadPlan[] downloadPlans{get;set;}}
 public class DownloadPlan{public string name{get;set;}public string[] urls{get;set;}}
}
