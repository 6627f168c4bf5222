/*
 * Exercises TextFile.Write and TextFile.Read: each of six encodings must keep the text, newline,
 * code page and byte-order mark. Mixed line breaks are written as the newline asked for, and a
 * one-line file reads back with \r\n. A character the encoding cannot hold throws and leaves the
 * existing file untouched.
 */
using System.IO;
using System.Text;
using BetterNotepad;
using Xunit;

public class TextFileTests {
 // The SDK's .NET has code page 1252 only through this provider; .NET Framework has it built in.
 static TextFileTests() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }
 static readonly string Dir=Directory.CreateTempSubdirectory().FullName;
 /// <summary>
 /// Index 0 is UTF-8 without a BOM, 1 is UTF-8 with a BOM, 2 to 4 are UTF-16 little-endian, UTF-16
 /// big-endian and UTF-32 little-endian with BOMs, and 5 is code page 1252; all of them throw on
 /// invalid data.
 /// </summary>
 static Encoding Make(int i) { return new Encoding[]{new UTF8Encoding(false,true), new UTF8Encoding(true,true), new UnicodeEncoding(false,true,true), new UnicodeEncoding(true,true,true), new UTF32Encoding(false,true,true), Encoding.GetEncoding(1252,EncoderFallback.ExceptionFallback,DecoderFallback.ExceptionFallback)}[i]; }

 [Theory, InlineData(0), InlineData(1), InlineData(2), InlineData(3), InlineData(4), InlineData(5)]
 public void RoundTripKeepsTextEncodingAndLineBreak(int i) {
  var encoding=Make(i); var path=Path.Combine(Dir,"round"+i+".txt");
  TextFile.Write(path,"Hello café\nSecond line\n",encoding,"\n"); var doc=TextFile.Read(path);
  Assert.Equal("Hello café\nSecond line\n",doc.Text); Assert.Equal("\n",doc.Newline); Assert.Equal(encoding.CodePage,doc.Encoding.CodePage);
  // The preamble check separates UTF-8 with and without a BOM, which share one code page.
  Assert.Equal(encoding.GetPreamble(),doc.Encoding.GetPreamble());
 }

 [Fact]
 public void MixedLineBreaksAreWrittenAsTheNewlineAsked() {
  var path=Path.Combine(Dir,"mixed.txt");
  TextFile.Write(path,"a\r\nb\nc\rd",new UTF8Encoding(false,true),"\r");
  Assert.Equal("a\rb\rc\rd",File.ReadAllText(path)); Assert.Equal("\r",TextFile.Read(path).Newline);
  // A file with no line break reads back with \r\n as its newline.
  TextFile.Write(path,"one line",new UTF8Encoding(false,true),"\n"); Assert.Equal("\r\n",TextFile.Read(path).Newline);
 }

 [Fact]
 public void UnmappableCharacterThrowsAndLeavesTheOldFile() {
  var path=Path.Combine(Dir,"safe.txt"); File.WriteAllText(path,"original");
  // Code page 1252 with exception fallback cannot encode the emoji, so the write must throw.
  Assert.Throws<EncoderFallbackException>(() => TextFile.Write(path,"emoji 😀",Make(5),"\r\n"));
  Assert.Equal("original",File.ReadAllText(path));
 }
}
