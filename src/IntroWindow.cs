/*
 * Shows a borderless, fixed-size, centred splash window with an embedded image above a branded
 * footer, and closes it on a left click or any key press.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace BetterNotepad {
public class IntroWindow : Window {
 public IntroWindow() {
  Theme.Window(this); Title="TuinPad"; Width=510; Height=590; WindowStyle=WindowStyle.None; ResizeMode=ResizeMode.NoResize; WindowStartupLocation=WindowStartupLocation.CenterScreen; ShowInTaskbar=false;
  var root=new DockPanel{Margin=new Thickness(24)}; Content=Theme.Box(root,new Thickness(18));
  // The footer is docked to the bottom and added first, so the image, added last, fills the
  // remaining space of the DockPanel.
  var footer=new StackPanel{Margin=new Thickness(0,14,0,0)}; DockPanel.SetDock(footer,Dock.Bottom); root.Children.Add(footer);
  var brand=Theme.Label("TUINPAD_",Theme.Cyan,22); brand.HorizontalAlignment=HorizontalAlignment.Center; footer.Children.Add(brand);
  var hint=Theme.Label("CLICK OR PRESS ANY KEY TO START",Theme.Muted,11); hint.HorizontalAlignment=HorizontalAlignment.Center; hint.Margin=new Thickness(0,10,0,0); footer.Children.Add(hint);
  // OnLoad caching reads the whole stream during EndInit, so the image stays usable after the
  // using block disposes the stream.
  using(var s=typeof(IntroWindow).Assembly.GetManifestResourceStream("TuinPad.Intro")){ var image=new BitmapImage(); image.BeginInit(); image.CacheOption=BitmapCacheOption.OnLoad; image.StreamSource=s; image.EndInit(); image.Freeze(); root.Children.Add(new Image{Source=image,Stretch=System.Windows.Media.Stretch.Uniform}); }
  MouseLeftButtonDown += (_,__) => Close(); KeyDown += (_,__) => Close();
 }
}
}
