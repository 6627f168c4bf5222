/*
 * Checks that Preferences round-trips through a new folder with a non-ASCII name, that a later
 * write overwrites the first, and that broken or absent files give the defaults.
 */
using System.IO;
using BetterNotepad;
using Xunit;

public class PreferencesTests {
 /// <summary>
 /// One temporary folder is created per run and shared by both tests.
 /// </summary>
 static readonly string Dir=Directory.CreateTempSubdirectory().FullName;

 [Fact]
 public void RoundTripIntoANewFolderAndOverTheFirstFile() {
  var path=Path.Combine(Dir,"näher","settings.json"); var prefs=new Preferences{Wrap=true,FontSize=21};
  prefs.Favorites.Add("C:\\notes\\café.txt"); prefs.Recent.Add("C:\\b.txt"); prefs.Write(path);
  // The second write goes over the existing file, so the read must show both recent entries, not
  // the first file's single one.
  prefs.Recent.Add("C:\\a.txt"); prefs.Write(path); var read=Preferences.Read(path);
  Assert.Equal(prefs.Favorites,read.Favorites); Assert.Equal(prefs.Recent,read.Recent); Assert.True(read.Wrap); Assert.Equal(21,read.FontSize);
 }

 [Fact]
 public void BrokenOrMissingFileGivesTheDefaults() {
  // The JSON is cut off inside an array.
  var path=Path.Combine(Dir,"broken.json"); File.WriteAllText(path,"{\"Favorites\":[");
  foreach(var read in new[]{Preferences.Read(path),Preferences.Read(Path.Combine(Dir,"none.json"))}) {
   Assert.Empty(read.Favorites); Assert.Empty(read.Recent); Assert.Equal(new Preferences().FontSize,read.FontSize);
  }
 }
}
