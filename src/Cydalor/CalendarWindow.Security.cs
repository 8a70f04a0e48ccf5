using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace Cydalor {
 public partial class CalendarWindow {
  void Security(){throw new NotImplementedException("area L");}
  void MailPanel(string email,Action done){throw new NotImplementedException("area L");}
  void RegenerateRecovery(){throw new NotImplementedException("area L");}
  void StartTotp(bool enabled,Action done){throw new NotImplementedException("area L");}
  void EmailRecovery(string email,Action done){throw new NotImplementedException("area L");}
  StackPanel DetailCard(){throw new NotImplementedException("area L");}
  UIElement Field(string label,PasswordBox box){throw new NotImplementedException("area L");}
  private sealed partial class SecurityView{CalendarWindow my;Window w;StackPanel p,body;Client owner;Task refresh(object request){throw new NotImplementedException("area L");}Task nb(){throw new NotImplementedException("area L");}
   internal sealed partial class SecurityForm{internal SecurityView nc;internal PasswordBox old,next,again;internal void nd(string text){throw new NotImplementedException("area L");}internal void ne(SecurityItem item,string action){throw new NotImplementedException("area L");}
    internal sealed partial class SecurityRow{internal SecurityView nl;Task nn(){throw new NotImplementedException("area L");}}}}
 }
 public class SecurityStatus{public string email{get;set;}public int recoveryCodes{get;set;}public bool mfa{get;set;}}
 public class SecurityInfo{public SecurityItem[] sessions{get;set;}public SecurityItem[] history{get;set;}}
}
