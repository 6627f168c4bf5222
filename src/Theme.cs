/*
 * Gives every window one dark look: frozen palette brushes, implicit TextBox and ListBox styles
 * placed in application resources, and helpers that build styled windows, bordered panels, labels
 * and buttons. Ask combines these helpers into a small modal question dialog that reports which
 * button was pressed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BetterNotepad {
public static class Theme {
 public static readonly Brush Cyan=Solid(67,224,239), Green=Solid(80,250,123), Yellow=Solid(241,250,140), Muted=Solid(106,115,125);
 static readonly Brush Back=Solid(10,14,18), Panel=Solid(17,23,29), Text=Solid(210,218,226), Line=Solid(30,74,82);
 /// <summary>
 /// Freezing makes each shared static brush immutable, so one instance can serve every window.
 /// </summary>
 static Brush Solid(byte r,byte g,byte b) { var brush=new SolidColorBrush(Color.FromRgb(r,g,b)); brush.Freeze(); return brush; }
 public static void Install(Application app) {
  // SearchLetters paints the editor's Background over matched letters, so it must be solid.
  var box=new Style(typeof(TextBox));
  box.Setters.Add(new Setter(Control.BackgroundProperty,Back)); box.Setters.Add(new Setter(Control.ForegroundProperty,Text));
  box.Setters.Add(new Setter(Control.BorderBrushProperty,Line)); box.Setters.Add(new Setter(TextBox.CaretBrushProperty,Cyan));
  box.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(6,4,6,4)));
  // Keying the style by its type makes it the implicit style for every TextBox that sets no Style
  // of its own.
  app.Resources[typeof(TextBox)]=box;
  var list=new Style(typeof(ListBox));
  // A transparent background lets the panel colour behind the list show through.
  list.Setters.Add(new Setter(Control.BackgroundProperty,Brushes.Transparent)); list.Setters.Add(new Setter(Control.ForegroundProperty,Text));
  app.Resources[typeof(ListBox)]=list;
 }
 /// <summary>
 /// The font set on the window is inherited by every control inside it.
 /// </summary>
 public static void Window(Window window) { window.Background=Back; window.Foreground=Text; window.FontFamily=new FontFamily("Consolas"); }
 public static Border Box(UIElement child,Thickness padding) { return new Border{Child=child,Padding=padding,Background=Panel,BorderBrush=Line,BorderThickness=new Thickness(1)}; }
 public static TextBlock Label(string text,Brush brush,double size) { return new TextBlock{Text=text,Foreground=brush,FontSize=size}; }
 /// <summary>
 /// The callback takes no sender or event arguments and runs on every click.
 /// </summary>
 public static Button Button(string text,Action onClick) {
  var button=new Button{Content=text,Foreground=Cyan,Background=Panel,BorderBrush=Line,FontSize=12,Padding=new Thickness(12,6,12,6),Margin=new Thickness(0,0,8,6),Cursor=Cursors.Hand};
  button.Click+=(_,__) => onClick(); return button;
 }
 /// <summary>
 /// Returns the label of the button pressed, or null when the dialog is closed any other way.
 /// </summary>
 public static string Ask(Window owner,string title,string message,params string[] buttons) {
  string answer=null; var dialog=new Window{Title=title,SizeToContent=SizeToContent.WidthAndHeight,ResizeMode=ResizeMode.NoResize,ShowInTaskbar=false,Owner=owner,
   WindowStartupLocation=owner==null?WindowStartupLocation.CenterScreen:WindowStartupLocation.CenterOwner};
  Window(dialog); var panel=new StackPanel{MaxWidth=560};
  dialog.Content=Box(panel,new Thickness(24,20,24,14));
  // Only the heading is upper-cased; the window title keeps the text as given.
  panel.Children.Add(Label(title.ToUpperInvariant(),Cyan,15));
  var text=Label(message,Text,12); text.TextWrapping=TextWrapping.Wrap; text.LineHeight=19; text.Margin=new Thickness(0,14,0,18); panel.Children.Add(text);
  var row=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right}; panel.Children.Add(row);
  // Each button captures its own label, so pressing Cancel in Ask(owner, title, message,
  // "Replace", "Cancel") returns "Cancel".
  foreach(var label in buttons) row.Children.Add(Button(label,() => { answer=label; dialog.Close(); }));
  // ShowDialog blocks until the window closes, so answer is read only after a button or the close
  // box has ended the dialog.
  dialog.ShowDialog(); return answer;
 }
}
}
