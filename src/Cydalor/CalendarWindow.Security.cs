/*
 * Account security (账户安全): the follow-up dialogs of SecurityCenter (email binding, recovery
 * codes, the authenticator and two-step by email, each under /api/v1/auth/...), the card and field
 * builders it and ShowSecurity use, and the members of the SecurityView panel.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace Cydalor {
 public partial class CalendarWindow {
  void Security(){SecurityCenter();}
  /// <summary>Binds or changes the account's email (POST /api/v1/auth/email {email}), then runs done.</summary>
  void MailPanel(string email,Action done){
   var body=new StackPanel();var w=BuildDialog(string.IsNullOrEmpty(email)?"绑定邮箱":"更换邮箱",body,420);var owner=client;
   var box=new TextBox{Text=email??""};Label(body,"邮箱地址",box);
   var save=Btn("保存",async delegate{await RunForm(w,body,async delegate{await owner.Call("POST","/api/v1/auth/email",new{email=box.Text.Trim()});Close(w);done();});});
   AccentButton(save);save.IsDefault=true;body.Children.Add(Row(save));w.ShowDialog();
  }
  /// <summary>After a confirmation, replaces the recovery codes (POST /api/v1/auth/recovery) and shows the new ones once, to copy.</summary>
  void RegenerateRecovery(){
   if(MessageBox.Show(this,"重新生成后，旧的恢复码全部失效。继续吗？","恢复码",MessageBoxButton.OKCancel)!=MessageBoxResult.OK)return;
   var body=new StackPanel();var w=BuildDialog("恢复码",body,420);var owner=client;
   var codes=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Text="正在生成…"};Label(body,"请抄写或复制保存，每个恢复码只能使用一次",codes);
   body.Children.Add(Row(Btn("完成",w.Close)));
   w.ContentRendered+=async delegate{await RunForm(w,body,async delegate{codes.Text=string.Join("\n",(await owner.Get<SecuritySetup>("POST","/api/v1/auth/recovery",null)).codes);});};
   w.ShowDialog();
  }
  /// <summary>
  /// Makes a new authenticator secret (POST /api/v1/auth/totp; with two-step on it replaces the old
  /// one); two-step is on once a code from the authenticator app is confirmed.
  /// </summary>
  void StartTotp(bool enabled,Action done){
   var body=new StackPanel();var w=BuildDialog(enabled?"重新生成验证器":"生成验证器",body,440);var owner=client;
   var secret=new TextBox{IsReadOnly=true,Text="正在生成…"};Label(body,"在验证器应用中添加此密钥",secret);
   CodeForm(w,body,owner,"/api/v1/auth/totp/confirm",done);
   w.ContentRendered+=async delegate{await RunForm(w,body,async delegate{secret.Text=(await owner.Get<SecuritySetup>("POST","/api/v1/auth/totp",null)).secret;});};
   w.ShowDialog();
  }
  /// <summary>Turns two-step on through the bound email: a code is mailed (POST /api/v1/auth/mfa/email) and confirmed.</summary>
  void EmailRecovery(string email,Action done){
   var body=new StackPanel();var w=BuildDialog("邮箱启用两步验证",body,420);var owner=client;
   var sent=Text("正在向 "+email+" 发送验证码…",13,"#526F70");sent.TextWrapping=TextWrapping.Wrap;body.Children.Add(sent);
   CodeForm(w,body,owner,"/api/v1/auth/mfa/email/confirm",done);
   w.ContentRendered+=async delegate{await RunForm(w,body,async delegate{await owner.Call("POST","/api/v1/auth/mfa/email",null);sent.Text="验证码已发送到 "+email+"。";});};
   w.ShowDialog();
  }
  /// <summary>A code box and a confirm button: posts {code} to path, then closes w and runs done.</summary>
  void CodeForm(Window w,StackPanel body,Client owner,string path,Action done){
   var code=new TextBox{MaxLength=8};Label(body,"验证码",code);
   var ok=Btn("确认",async delegate{await RunForm(w,body,async delegate{await owner.Call("POST",path,new{code=code.Text.Trim()});Close(w);done();});});
   AccentButton(ok);ok.IsDefault=true;body.Children.Add(Row(ok));
  }
  /// <summary>A white card; returns its inner panel, whose Parent is the card's Border.</summary>
  StackPanel DetailCard(){var card=new StackPanel();Box(card,"#FFFFFF",10,14).Margin=new Thickness(0,0,0,10);return card;}
  UIElement Field(string label,PasswordBox box){var field=new StackPanel();Label(field,label,box);return field;}
  private sealed partial class SecurityView{CalendarWindow my;Window w;StackPanel p,body;Client owner;
   Task refresh(object request){return ShowSecurity(request);}
   Task LoadList(){return refresh(new{action="list"});}
   internal sealed partial class SecurityForm{internal SecurityView view;internal PasswordBox old,next,again;
    /// <summary>A section heading in the view's body.</summary>
    internal void AddSection(string text){var t=CalendarWindow.Text(text,15,"#245A57",true);t.Margin=new Thickness(0,12,0,6);view.body.Children.Add(t);}
    /// <summary>One device or authorisation row; all but the current session get a button that sends action with the row's id.</summary>
    internal void AddRow(SecurityItem item,string action){
     var row=new DockPanel{Margin=new Thickness(0,4,0,4)};
     if(!item.current){var end=CalendarWindow.SoftAction(action=="remove"?"注销":"撤销",new SecurityRow{view=view,item=item,action=action}.Remove);DockPanel.SetDock(end,Dock.Right);row.Children.Add(end);}
     var line=CalendarWindow.Text(item.label,13,"#334E4F");line.TextWrapping=TextWrapping.Wrap;row.Children.Add(line);view.body.Children.Add(row);
    }
    internal sealed partial class SecurityRow{internal SecurityView view;internal SecurityItem item;internal string action;
     async Task ConfirmAndSend(){if(MessageBox.Show(view.w,"确认"+(action=="remove"?"注销":"撤销")+" "+item.label+"？","账户安全",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;await view.refresh(new{action,id=item.id});}}}}
 }
 public class SecurityStatus{public string email{get;set;}public int recoveryCodes{get;set;}public bool mfa{get;set;}}
 public class SecurityInfo{public SecurityItem[] sessions{get;set;}public SecurityItem[] history{get;set;}}
 /// <summary>What the recovery-code and authenticator requests answer.</summary>
 public class SecuritySetup{public string[] codes{get;set;}public string secret{get;set;}}
}
