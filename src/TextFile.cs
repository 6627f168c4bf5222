using System.IO;
using System.Linq;
using System.Text;

namespace BetterNotepad {
public class TextFile {
 public string Text, Newline; public Encoding Encoding;
 public static TextFile Read(string path) {
  var b=File.ReadAllBytes(path); Encoding e; int mark;
  // UTF-32 LE is checked first, since its mark begins with the UTF-16 LE one.
  if(b.Length>=4 && b[0]==0xFF && b[1]==0xFE && b[2]==0 && b[3]==0) { e=new UTF32Encoding(false,true,true); mark=4; }
  else if(b.Length>=3 && b[0]==0xEF && b[1]==0xBB && b[2]==0xBF) { e=new UTF8Encoding(true,true); mark=3; }
  else if(b.Length>=2 && b[0]==0xFF && b[1]==0xFE) { e=new UnicodeEncoding(false,true,true); mark=2; }
  else if(b.Length>=2 && b[0]==0xFE && b[1]==0xFF) { e=new UnicodeEncoding(true,true,true); mark=2; }
  else { e=new UTF8Encoding(false,true); mark=0; }
  string text;
  // Without a mark, bytes that aren't valid UTF-8 are read as Windows-1252.
  try { text=e.GetString(b,mark,b.Length-mark); }
  catch(DecoderFallbackException) when(mark==0) { e=Encoding.GetEncoding(1252,EncoderFallback.ExceptionFallback,DecoderFallback.ExceptionFallback); text=e.GetString(b); }
  int i=text.IndexOfAny(new[]{'\r','\n'});
  string newline=i<0 || (text[i]=='\r' && i+1<text.Length && text[i+1]=='\n') ? "\r\n" : text[i].ToString();
  return new TextFile{Text=text,Encoding=e,Newline=newline};
 }
 public static void Write(string path,string text,Encoding encoding,string newline) {
  // The bytes are all made before any file is touched, so an unmappable character throws here.
  var bytes=encoding.GetPreamble().Concat(encoding.GetBytes(text.Replace("\r\n","\n").Replace('\r','\n').Replace("\n",newline))).ToArray();
  var temp=path+".tmp"; File.WriteAllBytes(temp,bytes);
  if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path);
 }
}
}
