/*
 * The shapes of the small builders that callers use beside the ones in CalendarWindow.cs and
 * CalendarWindow.DialogsAndDocking.cs, each handing on to the existing helper.
 */
using System.Windows;
using System.Windows.Controls;
namespace Cydalor {
 public partial class CalendarWindow {
  Window BuildDialog(string title,StackPanel body,double width){return BuildDialog(title,body,width,false,false);}
  /// <summary>Appends a wrapped line in the given colour to body.</summary>
  static void Text(StackPanel body,string message,string color){var t=Text(message,13,color,false);t.TextWrapping=TextWrapping.Wrap;t.Margin=new Thickness(0,8,0,0);body.Children.Add(t);}
  static StackPanel Row(params UIElement[] items){var row=Row();foreach(var item in items)row.Children.Add(item);return row;}
 }
}
