/*
 * Builds the calendar window's modal dialogs: sign-in or registration, a planner for new entries
 * and an editor for existing ones. Each dialog is a ModalPanel inside a ModalWindow, filled with
 * labelled fields. Lambdas read those fields only when a button is pressed, so edits stay in the
 * controls until then. Saves and deletes go through an account client, and every successful change
 * ends with Sync to refresh the window. Sign-in replaces the shared session state (client, cfg,
 * events, reminders, undo) only after both the login call and the first event download succeed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Cydalor {
public partial class CalendarWindow : Window {
	/// <summary>
	/// Both modes share one form; register only adds the invite field and changes the endpoint and
	/// labels.
	/// </summary>
	void ShowCredentials(bool register){
		var p=CalendarWindow.ModalPanel();var w=CalendarWindow.ModalWindow(this,register?"注册账户":"添加账户","");
		p.Children.Add(CalendarWindow.SheetLabel("帐户名"));var name=CalendarWindow.Field(cfg.name,"小林",false);p.Children.Add(name);
		p.Children.Add(CalendarWindow.SheetLabel(register?"设置密码":"账户密码"));var password=CalendarWindow.Field("","密码",true);p.Children.Add(password);
		// The invite field is always created, so on login its empty text is still sent in the
		// request body.
		var invite=CalendarWindow.Field("","邀请码",false);if(register)p.Children.Add(invite);
		var action=new Button{Width=98,Height=CalendarWindow.dp(38),Content=register?"注册":"登录",Background=CalendarWindow.rgb("#ff7847"),Foreground=Brushes.White,FontFamily=CalendarWindow.UI,Cursor=Cursors.Hand,BorderThickness=new Thickness(0),Margin=new Thickness(0,CalendarWindow.dp(16),0,0)};
		action.Click+=async(_,__)=>await RunForm(w,p,async()=>{
			// A fresh client with an empty token is used, so a failed attempt leaves the current
			// client and its token untouched.
			Client session=new Client(cfg.server,"");
			var result=await session.Get<LoginResult>("POST",register?"/api/register":"/api/login",new{platform="Windows",name=name.Text.Trim(),password=password.Password,invite=invite.Text.Trim()});
			if(!string.IsNullOrEmpty(result.warning))MessageBox.Show(w,result.warning,"账户安全");
			session.Token=result.token;
			// Events are fetched with the new token before any state changes; if either request
			// throws, nothing below runs and the old session stays in place.
			var state=await session.Get<Batch>("GET","/api/events",null);
			// Reminder windows, snoozes and delivery records belong to the previous account, so
			// they are cleared before the switch.
			CancelReminderWindows();snoozed.Clear();delivered.Clear();loginExpired=false;
			client=session;
			cfg.server=session.Server;
			cfg.name=result.name;
			cfg.SetToken(result.token);
			cfg.Save();
			// An undo offer left from the previous session must not carry over to the new account.
			undoKey=null;
			undoShortcut.Visibility=Visibility.Collapsed;
			lastGoodSync=DateTime.Now;
			semester=state.term;
			events=state.events;
			lastRevision=state.revision;
			usedBytes=state.used;
			quotaBytes=state.quota;
			preview=false;
			showingSnapshot=false;
			syncLabel="已同步 · "+cfg.name;
			// The agenda is stored before reminder state is loaded and reconciled against the new
			// events.
			StoreAgenda(state);
			LoadReminderState();
			ReconcileReminders();
			w.Close();
			Render();});
		p.Children.Add(CalendarWindow.Row(action));
		w.ShowDialog();}
	void ShowPlanner(PlannerDraft initial,string detail=""){
		var p=ModalPanel();var w=ModalWindow(this,"新增日程",detail);
		// Captured when the dialog opens, so saves go to the account signed in at that moment even
		// if client is replaced while the dialog is open.
		var accountClient=client;
		var input=Field(initial.item==null?"":initial.item.title,"日程标题",false);p.Children.Add(SheetLabel("标题"));p.Children.Add(input);
		var start=Field(initial.item==null?"":initial.item.start,"09:00",false);var end=Field(initial.item==null?"":initial.item.end,"10:00",false);
		var time=new Grid();Grid.SetColumn(start,0);Grid.SetColumn(end,2);time.Children.Add(start);time.Children.Add(end);p.Children.Add(SheetLabel("时间"));p.Children.Add(time);
		// A new entry defaults to the currently viewed day; a draft with an item keeps its own
		// date.
		var selected=initial.item==null?day:ParseKey(initial.item.date);
		p.Children.Add(SheetLabel("所属日期"));p.Children.Add(DateButton(selected,v=>selected=v));
		// New entries get a random colour from the palette.
		string color=initial.item==null?colorful[new Random().Next(colorful.Count)]:Normalize(initial.item.color);
		p.Children.Add(SheetLabel("颜色"));p.Children.Add(ColorPicker(color,v=>color=v));
		// Index 0 to 3 becomes 1 to 4 weeks by adding one.
		var weeks=new ComboBox(){Width=dp(142),Height=dp(36),IsEditable=false,ItemsSource=new[]{"1 次","2 周","3 周","4 周"}};weeks.SelectedIndex=0;p.Children.Add(SheetLabel("重复"));p.Children.Add(weeks);
		// New entries preselect index 2 of leads; a null reminder is looked up as -1, and a value
		// absent from leads gives index -1.
		var leadIndex=initial.item==null?2:Array.IndexOf(leads,initial.item.reminder==null?-1:initial.item.reminder);var reminder=LeadCombo(leadIndex);p.Children.Add(SheetLabel("提醒"));p.Children.Add(reminder);
		var notes=Field(initial.item==null?"":initial.item.notes,"备注",false,true);p.Children.Add(SheetLabel("备注"));p.Children.Add(notes);
		var feedback=Help(undoKey==null?"":UndoLabel());p.Children.Add(feedback);
		// The draft's key is used for the first save, so resending the same draft carries the same
		// request key.
		var requestKey=initial.key;
		Func<Entry> snapshot=()=>new Entry{title=input.Text.Trim(),start=start.Text.Trim(),end=end.Text.Trim(),date=Key(selected),color=color,notes=notes.Text,reminder=leads[reminder.SelectedIndex]};
		Func<PlannerDraft> draft=()=>new PlannerDraft{key=requestKey,weeks=weeks.SelectedIndex+1,item=snapshot()};
		Action clearDraft=()=>{ClearPlannerDraft();Render();};
		// The disabled panel doubles as a lock, so a second click during an await returns at once.
		Action<bool> save=async again=>{if(!p.IsEnabled)return;p.IsEnabled=false;Entry edited=null;
			// If SavePlanner reports false, the fields are kept and finally still re-enables the
			// panel.
			try{edited=snapshot();ValidateTiming(edited,selected,null);if(!await SavePlanner(w,accountClient,edited,weeks.SelectedIndex+1,requestKey,false))return;
				// After a save, a new key is generated so the next entry in the same dialog is not
				// sent with the key just used.
				day=selected;input.Clear();start.Clear();end.Clear();notes.Clear();requestKey=Guid.NewGuid().ToString("N");clearDraft();
				if(!again)w.Close();
				else{feedback.Text="已保存「"+edited.title+"」，可以继续记下一条。";}
				// Sync may run after the window has closed. An ArgumentException, such as one from
				// ValidateTiming, shows its own message. Any other failure, including a failed
				// sync after a successful save, is shown with a pending-sync prefix.
				await Sync(false);}catch(ArgumentException error){feedback.Text=error.Message;}catch(Exception error){feedback.Text="待同步 · "+error.Message;}
			finally{p.IsEnabled=true;if(w.IsVisible)input.Focus();}};
		// Save is the default button; cancel also discards the stored draft.
		p.Children.Add(Row(Button("保存并继续",null,()=>save(true)),Button("保存",null,()=>save(false),true),Button("取消",null,()=>{clearDraft();w.Close();})));
		w.ContentRendered+=(_,__)=>input.Focus();
		w.ShowDialog();
	}
	/// <summary>
	/// repeating adds the follow-up checkbox and the weeks choice; existing only supplies a title
	/// passed to ValidateTiming.
	/// </summary>
	void ShowEditor(Entry item,Entry existing,bool repeating){
		var p=ModalPanel();var w=ModalWindow(this,"编辑日程","");
		var title=Field(item.title,"日程标题",false);p.Children.Add(SheetLabel("标题"));p.Children.Add(title);
		var start=Field(item.start,"09:00",false);var end=Field(item.end,"10:00",false);
		var time=new Grid();Grid.SetColumn(start,0);Grid.SetColumn(end,2);time.Children.Add(start);time.Children.Add(end);p.Children.Add(SheetLabel("时间"));p.Children.Add(time);
		var selected=ParseKey(item.date);
		p.Children.Add(SheetLabel("所属日期"));p.Children.Add(DateButton(selected,v=>selected=v));
		string color=Normalize(item.color);
		p.Children.Add(SheetLabel("颜色"));p.Children.Add(ColorPicker(color,v=>color=v));
		var done=new CheckBox{Content="已完成",IsChecked=item.done,FontFamily=UI,Margin=new Thickness(0,dp(10),0,0)};p.Children.Add(done);
		var following=new CheckBox{Content="同时修改之后的重复日程",FontFamily=UI,Margin=new Thickness(0,dp(10),0,0)};
		ComboBox weeks=null;if(repeating){weeks=new ComboBox(){Width=dp(142),Height=dp(36),IsEditable=false,ItemsSource=new[]{"1 次","2 周","3 周","4 周"}};weeks.SelectedIndex=0;p.Children.Add(following);p.Children.Add(SheetLabel("重复"));p.Children.Add(weeks);}
		var leadIndex=Array.IndexOf(leads,item.reminder==null?-1:item.reminder);var reminder=LeadCombo(leadIndex);p.Children.Add(SheetLabel("提醒"));p.Children.Add(reminder);
		var notes=Field(item.notes,"备注",false,true);p.Children.Add(SheetLabel("备注"));p.Children.Add(notes);
		// Unlike the planner, the editor always starts with a new request key.
		var requestKey=Guid.NewGuid().ToString("N");
		// id and rev come from the original item, so the save targets that entry at the revision
		// it was loaded with.
		Func<Entry> snapshot=()=>{var edited=new Entry();edited.id=item.id;edited.rev=item.rev;edited.title=title.Text.Trim();edited.date=Key(selected);edited.start=start.Text.Trim();edited.end=end.Text.Trim();edited.color=color;edited.notes=notes.Text;edited.done=done.IsChecked==true;edited.reminder=leads[reminder.SelectedIndex];return edited;};
		Func<PlannerDraft> draft=()=>new PlannerDraft{key=requestKey,weeks=weeks==null?1:weeks.SelectedIndex+1,item=snapshot()};
		Action clearDraft=()=>{ClearPlannerDraft();Render();};
		p.Children.Add(Row(
			Button("删除",null,async()=>await RunForm(w,p,async()=>{
				if(MessageBox.Show(w,"删除「"+item.title+"」？","删除日程",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
				// The client is captured so the undo restore goes to the same account even if
				// client is replaced during the awaits.
				var owner=client;
				// The delete sends the loaded revision, and the reply's trashId is what the undo
				// below restores.
				var removed=await owner.Get<Dictionary<string,long>>("DELETE","/api/events/"+item.id,new{rev=item.rev});
				clearDraft();w.Close();
				await Sync(false);
				// The undo prompt appears only after the editor has closed and the view has
				// synced.
				if(MessageBox.Show(this,"已移到最近删除。现在撤销这次删除？","已删除",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
				try{await owner.Call("POST","/api/trash/restore",new{id=removed["trashId"]},null,null);await Sync(false);}
				catch(Exception error){MessageBox.Show(this,error.Message);}})),
			Button("取消",null,()=>{clearDraft();w.Close();}),
			Button("保存",null,async()=>await RunForm(w,p,async()=>{
				var edited=snapshot();
				ValidateTiming(edited,selected,existing==null?null:existing.title);
				// Uses the current client, not one captured at open; weeks is 1 when the entry is
				// not repeating.
				if(!await SavePlanner(w,client,edited,weeks==null?1:weeks.SelectedIndex+1,requestKey,following.IsChecked==true))return;
				clearDraft();day=selected;w.Close();
				await Sync(true);}),true)));
		w.Loaded+=(_,__)=>title.Focus();
		w.ShowDialog();
	}
}}
