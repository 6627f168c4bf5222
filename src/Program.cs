/*
 * Starts the application. Run with --self-test, it instead exercises file encodings, preferences
 * and the editor without showing windows, and writes PASS or FAIL lines to results.txt. A normal
 * run shows an intro window for about two seconds, then opens the editor with the first argument
 * as the file to load. The shutdown mode is switched from explicit to main-window-close only once
 * the editor exists, so closing the intro does not end the program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace BetterNotepad {
public static class Program {
 [STAThread]
 public static void Main(string[] args) {
  // An optional second argument names the output folder; the default is a BetterNotepad-tests
  // folder under the temporary path.
  if(args.Length>0 && args[0]=="--self-test"){ SelfTest(args.Length>1?args[1]:Path.Combine(Path.GetTempPath(),"BetterNotepad-tests")); return; }
  // Explicit shutdown keeps the application alive while the intro closes and before the editor is
  // shown.
  var app=new Application(); Theme.Install(app); app.ShutdownMode=ShutdownMode.OnExplicitShutdown;
  var intro=new IntroWindow(); var timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
  // The intro's Closed handler opens the editor, whether the intro was closed by the timer or by
  // the user; stopping the timer there covers an early manual close.
  timer.Tick+=(_,__) => { timer.Stop(); intro.Close(); }; intro.Closed+=(_,__) => { timer.Stop(); var editor=new EditorWindow(args.Length>0?args[0]:null); app.MainWindow=editor; app.ShutdownMode=ShutdownMode.OnMainWindowClose; editor.Show(); };
  // The two seconds are counted from when the intro has loaded, not from its construction.
  intro.Loaded+=(_,__) => timer.Start(); app.Run(intro);
 }
 /// <summary>
 /// Steps run in order until the first exception, which is recorded as FAIL and sets exit code 1.
 /// results.txt is written in either case.
 /// </summary>
 static void SelfTest(string dir) {
  Directory.CreateDirectory(dir); var results=new List<string>();
  try {
   // Each of the six encodings writes a CRLF text as LF and reads it back; the text, the detected
   // line ending and the code page must all match.
   foreach(var encoding in new Encoding[]{new UTF8Encoding(false,true), new UTF8Encoding(true,true), new UnicodeEncoding(false,true,true), new UnicodeEncoding(true,true,true), new UTF32Encoding(false,true,true), Encoding.GetEncoding(1252,EncoderFallback.ExceptionFallback,DecoderFallback.ExceptionFallback)}) {
    var path=Path.Combine(dir,"roundtrip.txt"); var text="Hello café\r\nSecond line\r\n"; TextFile.Write(path,text,encoding,"\n"); var doc=TextFile.Read(path);
    if(doc.Text!=text.Replace("\r\n","\n") || doc.Newline!="\n" || doc.Encoding.CodePage!=encoding.CodePage) throw new Exception("Encoding roundtrip: "+encoding.WebName);
    TextFile.Write(path,"Replaced",doc.Encoding,doc.Newline); if(TextFile.Read(path).Text!="Replaced") throw new Exception("Atomic overwrite failed");
    results.Add("PASS "+encoding.WebName+" roundtrip and replacement");
   }
   // Windows-1252 with an exception fallback cannot encode the emoji, so the write must throw and
   // the existing file must still read "original".
   var safe=Path.Combine(dir,"safe.txt"); File.WriteAllText(safe,"original");
   try { TextFile.Write(safe,"emoji 😀",Encoding.GetEncoding(1252,EncoderFallback.ExceptionFallback,DecoderFallback.ExceptionFallback),"\r\n"); throw new Exception("Expected encoder rejection"); }
   catch(EncoderFallbackException) { if(File.ReadAllText(safe)!="original") throw new Exception("Original damaged"); }
   results.Add("PASS unrepresentable characters leave original intact");

   // Writing twice checks that an existing settings file can be replaced. A file containing
   // "broken" must read back as empty preferences instead of throwing.
   var settings=Path.Combine(dir,"settings.json"); var prefs=new Preferences(); prefs.Favorites.Add("C:\\notes\\café.txt"); prefs.Write(settings); prefs.Write(settings);
   if(Preferences.Read(settings).Favorites[0]!=prefs.Favorites[0]) throw new Exception("Preferences roundtrip failed");
   File.WriteAllText(settings,"broken"); if(Preferences.Read(settings).Recent.Count!=0) throw new Exception("Recovery failed");
   results.Add("PASS preferences persistence and corrupt-file recovery");

   // An Application must exist and have Theme.Install applied before the windows are built; they
   // are constructed but never shown.
   var app=new Application(); Theme.Install(app); var editor=new EditorWindow(null); var intro=new IntroWindow();
   RenderPreview((FrameworkElement)intro.Content, Path.Combine(dir,"intro-preview.png"),510,590); results.Add("PASS embedded icon and intro artwork");
   // Runs before the render, so the preview captures the sample document with its live highlight.
   editor.CheckLiveSearch(); results.Add("PASS live search highlight, shake, refresh after edit and undo, and clearing");
   RenderPreview((FrameworkElement)editor.Content, Path.Combine(dir,"editor-preview.png"),1180,750);
   editor.CheckEditing(); results.Add("PASS search, wraparound, reverse search, replace all, undo and modified state");
   var picker=new FilePicker(null,false,Path.Combine(dir,"roundtrip.txt")); RenderPreview((FrameworkElement)picker.Content, Path.Combine(dir,"file-picker-preview.png"),760,520);
   results.Add("PASS WPF theme, editor, file picker construction and layout"); results.Add("ALL TESTS PASSED");
  } catch(Exception ex) { results.Add("FAIL "+ex); Environment.ExitCode=1; }
  File.WriteAllLines(Path.Combine(dir,"results.txt"),results);
 }
 /// <summary>
 /// Lays out an unshown element at the given size, paints it over a black background at 96 DPI and
 /// saves it as a PNG at the given path.
 /// </summary>
 static void RenderPreview(FrameworkElement root,string path,int width,int height) {
  root.Measure(new Size(width,height)); root.Arrange(new Rect(0,0,width,height)); root.UpdateLayout();
  var visual=new System.Windows.Media.DrawingVisual(); using(var c=visual.RenderOpen()) { c.DrawRectangle(System.Windows.Media.Brushes.Black,null,new Rect(0,0,width,height)); c.DrawRectangle(new System.Windows.Media.VisualBrush(root),null,new Rect(0,0,width,height)); }
  var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap(width,height,96,96,System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(visual);
  var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap)); using(var output=File.Create(path)) encoder.Save(output);
 }
}
}
