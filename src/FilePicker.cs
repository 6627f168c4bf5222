/*
 * A modal dialog that picks a path to open or save, browsing one folder at a time. Browse sets the
 * shared folder field and fills the list with subfolders, then files. A click on a file copies its
 * name into the name box. A double-click or Enter in the list goes straight to Pick, while the
 * button and Enter in the name box go through Confirm, which first resolves the typed name against
 * the current folder. Pick enters folders, refuses missing files when opening and asks before
 * replacing when saving; only an accepted file sets Result and closes the dialog with true.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BetterNotepad {
public class FilePicker : Window {
 /// <summary>
 /// Holds the chosen full path, set only by Pick just before the dialog closes with true.
 /// </summary>
 public string Result;
 /// <summary>
 /// The mode flag fixes the rules Pick applies, and the folder field is changed only by Browse.
 /// </summary>
 readonly bool save; string folder;
 readonly TextBlock where, note; readonly ListBox list; readonly TextBox name;
 /// <summary>
 /// The path may be null; otherwise its folder is where browsing starts, and in save mode its name
 /// fills the name box.
 /// </summary>
 public FilePicker(Window owner,bool save,string path) {
  this.save=save; Theme.Window(this); Title=save?"Save file":"Open file"; Width=760; Height=520; MinWidth=560; MinHeight=400; ShowInTaskbar=false;
  Owner=owner; WindowStartupLocation=owner==null?WindowStartupLocation.CenterScreen:WindowStartupLocation.CenterOwner;
  var root=new DockPanel(); Content=Theme.Box(root,new Thickness(18));
  var head=new DockPanel{Margin=new Thickness(0,0,0,12)}; DockPanel.SetDock(head,Dock.Top); root.Children.Add(head);
  // At a drive root GetParent returns null, so UP does nothing there.
  var up=Theme.Button("↑ UP",() => { var parent=Directory.GetParent(folder); if(parent!=null) Browse(parent.FullName); }); DockPanel.SetDock(up,Dock.Left); head.Children.Add(up);
  where=Theme.Label("",Theme.Yellow,13); where.VerticalAlignment=VerticalAlignment.Center; where.TextTrimming=TextTrimming.CharacterEllipsis; head.Children.Add(where);
  var foot=new DockPanel{Margin=new Thickness(0,12,0,0)}; DockPanel.SetDock(foot,Dock.Bottom); root.Children.Add(foot);
  // IsCancel closes the dialog with false, on a click or on Esc.
  var cancel=Theme.Button("CANCEL",() => { }); cancel.IsCancel=true; DockPanel.SetDock(cancel,Dock.Right); foot.Children.Add(cancel);
  var confirm=Theme.Button(save?"SAVE":"OPEN",Confirm); DockPanel.SetDock(confirm,Dock.Right); foot.Children.Add(confirm);
  var label=Theme.Label("NAME",Theme.Muted,11); label.VerticalAlignment=VerticalAlignment.Center; label.Margin=new Thickness(0,0,10,6); DockPanel.SetDock(label,Dock.Left); foot.Children.Add(label);
  // Path.Combine returns the second part unchanged when it is rooted, so with folder C:\docs the
  // name a.txt becomes C:\docs\a.txt while D:\x.txt is kept as typed.
  name=new TextBox{Margin=new Thickness(0,0,8,6),ToolTip="A name in this folder, or a full path"}; foot.Children.Add(name);
  // Marking the key handled stops Enter from travelling further once Confirm has run.
  name.KeyDown+=(_,e) => { if(e.Key==Key.Return) { Confirm(); e.Handled=true; } };
  note=Theme.Label("",Theme.Yellow,11); note.TextWrapping=TextWrapping.Wrap; note.Margin=new Thickness(0,8,0,0); DockPanel.SetDock(note,Dock.Bottom); root.Children.Add(note);
  list=new ListBox{BorderThickness=new Thickness(1),BorderBrush=Theme.Muted}; root.Children.Add(list);
  // Selecting a folder leaves the name box alone, so a save name the user typed survives
  // navigation.
  list.SelectionChanged+=(_,__) => { var p=Selected(); if(p!=null && !Directory.Exists(p)) name.Text=Path.GetFileName(p); };
  list.MouseDoubleClick+=(_,__) => Pick(Selected());
  list.KeyDown+=(_,e) => { if(e.Key==Key.Return) { Pick(Selected()); e.Handled=true; } };
  // A bare file name gives an empty directory, and Directory.Exists is false for it, so the dialog
  // falls back to Documents.
  var start=path==null?null:Path.GetDirectoryName(path);
  Browse(start!=null && Directory.Exists(start)?start:Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
  if(save) name.Text=path==null?"Untitled.txt":Path.GetFileName(path);
  // Focus is set once the window has loaded, so typing goes straight into the name box.
  Loaded+=(_,__) => name.Focus();
 }
 /// <summary>
 /// Returns null when nothing is selected, and Pick ignores null.
 /// </summary>
 string Selected() { var item=list.SelectedItem as ListBoxItem; return item==null?null:item.Tag as string; }
 void Browse(string dir) {
  folder=dir; where.Text=dir; note.Text=""; list.Items.Clear();
  // A folder that can't be listed stays the current one, so UP and the name box still work.
  try {
   // Subfolders come first, then files, each sorted case-insensitively; the Tag holds the full
   // path and the Content is only for display.
   foreach(var d in Directory.GetDirectories(dir).OrderBy(x => x,StringComparer.OrdinalIgnoreCase)) list.Items.Add(new ListBoxItem{Content="▸ "+Path.GetFileName(d),Tag=d,Foreground=Theme.Cyan});
   foreach(var f in Directory.GetFiles(dir).OrderBy(x => x,StringComparer.OrdinalIgnoreCase)) list.Items.Add(new ListBoxItem{Content="  "+Path.GetFileName(f),Tag=f,Foreground=Theme.Green});
  } catch(Exception ex) { note.Text="Cannot list this folder: "+ex.Message; }
 }
 void Confirm() {
  string target;
  // An empty name combines to the current folder itself, so Confirm lists it again; a name the
  // path methods reject puts their message in the note and the dialog stays open.
  try { target=Path.GetFullPath(Path.Combine(folder,name.Text.Trim())); } catch(Exception ex) { note.Text=ex.Message; return; }
  // A typed folder name leads to navigation, and clearing the box keeps that name from being
  // reused as the file name.
  if(Directory.Exists(target)) name.Text="";
  Pick(target);
 }
 void Pick(string target) {
  if(target==null) return;
  // Folders are always entered, in both modes, never returned as a result.
  if(Directory.Exists(target)) { Browse(target); return; }
  // Opening requires an existing file, while saving may name a new one.
  if(!save && !File.Exists(target)) { note.Text="No such file: "+target; return; }
  // Only the exact Replace answer continues; Cancel or closing the question returns null, so the
  // dialog stays open.
  if(save && File.Exists(target) && Theme.Ask(this,"Replace file?",Path.GetFileName(target)+" already exists. Replace it?","Replace","Cancel")!="Replace") return;
  // Setting DialogResult closes the modal window, and ShowDialog returns true.
  Result=target; DialogResult=true;
 }
}
}
