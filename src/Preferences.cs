/*
 * Stores the favorites, recent files, wrap flag and font size as JSON through
 * DataContractJsonSerializer, writing the whole object and reading it back.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace BetterNotepad {
[DataContract]
public class Preferences {
 [DataMember] public List<string> Favorites=new List<string>();
 [DataMember] public List<string> Recent=new List<string>();
 [DataMember] public bool Wrap;
 [DataMember] public int FontSize=15;
 public void Write(string path) {
  // The parent folder is created first, and File.Create then replaces any existing file.
  Directory.CreateDirectory(Path.GetDirectoryName(path));
  using(var s=File.Create(path)) new DataContractJsonSerializer(typeof(Preferences)).WriteObject(s,this);
 }
 // A missing, unreadable or broken file gives the defaults, so the editor always opens.
 public static Preferences Read(string path) {
  // The null-coalescing fallback covers a file whose JSON is the literal null.
  try { using(var s=File.OpenRead(path)) return (Preferences)new DataContractJsonSerializer(typeof(Preferences)).ReadObject(s) ?? new Preferences(); }
  catch { return new Preferences(); }
 }
}
}
