/*
 * Builds and runs the single-document editor window. The constructor lays out the header, command
 * bar, sidebar of favourite and recent paths, document bar, search bar, editor box and status
 * lines, and wires each button, key and event to the methods below. The document's state is held
 * in path, savedText, encoding, newline and diskWrite; only New, LoadFile and Save assign these
 * fields, and Dirty compares the box text with savedText. Preferences live in prefs and are
 * written back through Persist after each change. While the search bar is visible, every text
 * change rebuilds the match offsets kept in the SearchLetters overlay, and every selection change
 * decides whether the native selection highlight is hidden over a match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BetterNotepad
{
  public class EditorWindow : Window
  {
    /// <summary>
    /// Non-null only while match highlights are active. ApplyMatchSelection, HighlightMatch and the
    /// checks treat it as the "highlights on" flag, so ClearSearchHighlight must always reset it to
    /// null.
    /// </summary>
    LinearGradientBrush searchRainbow;
    /// <summary>
    /// Overlay drawn over the editor. It receives the ascending match offsets, the match length,
    /// the gradient brush and the shake transform from RefreshSearchHighlights.
    /// </summary>
    SearchLetters searchLetters;
    TextBox editor, find, replace;
    StackPanel search;
    TextBlock filename, filepath, state, position, format, message;
    ListBox library;
    Button favoritesTab, recentTab, star, wrap;
    Preferences prefs;
    string settingsPath;
    string path;
    /// <summary>
    /// Text as last loaded or saved. Dirty compares against it, so an empty new document starts
    /// clean.
    /// </summary>
    string savedText = "";
    /// <summary>
    /// UTF-8 without a byte-order mark, set to throw on invalid data. New resets the encoding to
    /// this same value.
    /// </summary>
    Encoding encoding = new UTF8Encoding(false, true);
    string newline = "\r\n";
    /// <summary>
    /// UTC last-write time of the file as it was loaded or saved. Save compares it with the disk to
    /// detect changes made by another program.
    /// </summary>
    DateTime diskWrite;
    /// <summary>
    /// Selects which preference list the sidebar shows and which list REMOVE FROM LIST edits.
    /// </summary>
    bool favoritesView = true;

    /// <summary>
    /// Based on a text comparison, not on edit events, so undoing back to the saved text clears the
    /// modified mark.
    /// </summary>
    bool Dirty { get { return editor.Text != savedText; } }

    /// <summary>
    /// A null or empty initial path opens an untitled document; any other value is passed to
    /// LoadFile once the window has loaded.
    /// </summary>
    public EditorWindow(string initial)
    {
      Title = "Better Notepad"; Width = 1180; Height = 790; MinWidth = 840; MinHeight = 520;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      Theme.Window(this);
      settingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BetterNotepad", "settings.json");
      prefs = Preferences.Read(settingsPath);

      DockPanel root = new DockPanel();
      root.Margin = new Thickness(22, 18, 22, 16);
      Content = root;

      DockPanel header = new DockPanel();
      header.Margin = new Thickness(0, 0, 0, 18);
      DockPanel.SetDock(header, Dock.Top);
      root.Children.Add(header);
      // Draws one vertical and one horizontal half-pixel line in a 12×12 cell. The cell is tiled
      // at absolute size across the header, which produces a faint grid at alpha 27 of 255.
      DrawingGroup gridLines = new DrawingGroup();
      using (DrawingContext context = gridLines.Open())
      {
        Pen linePen = new Pen(new SolidColorBrush(Color.FromArgb(27, 67, 224, 239)), 0.5);
        context.DrawLine(linePen, new Point(0, 0), new Point(0, 12));
        context.DrawLine(linePen, new Point(0, 0), new Point(12, 0));
      }
      header.Background = new DrawingBrush(gridLines)
        { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 12, 12),
          ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.None };
      StackPanel brand = new StackPanel();
      header.Children.Add(brand);
      brand.Children.Add(Theme.Label("BETTER NOTEPAD_", Theme.Cyan, 24));
      brand.Children.Add(new TextBlock { Text = "PLAIN TEXT. QUIET MIND.", Foreground = Theme.Muted,
                                         FontSize = 11, Margin = new Thickness(0, 6, 0, 0) });
      TextBlock badge = Theme.Label("●  LOCAL FILES   /   SINGLE DOCUMENT", Theme.Green, 11);
      badge.HorizontalAlignment = HorizontalAlignment.Right;
      header.Children.Add(badge);

      WrapPanel commands = new WrapPanel();
      commands.Margin = new Thickness(0, 0, 0, 17);
      DockPanel.SetDock(commands, Dock.Top);
      root.Children.Add(commands);
      commands.Children.Add(Theme.Button("+ NEW", New));
      commands.Children.Add(Theme.Button("↑ OPEN", Open));
      commands.Children.Add(Theme.Button("↓ SAVE", () => Save(false)));
      commands.Children.Add(Theme.Button("SAVE AS", () => Save(true)));
      commands.Children.Add(Theme.Button("FIND / REPLACE", ToggleSearch));
      wrap = Theme.Button("", () => { prefs.Wrap = !prefs.Wrap; ApplyWrap(); Persist(); });
      commands.Children.Add(wrap);
      commands.Children.Add(Theme.Button("A−", () => Zoom(-1)));
      commands.Children.Add(Theme.Button("A+", () => Zoom(1)));
      commands.Children.Add(Theme.Button("?", () => Theme.Ask(this, "Keyboard shortcuts",
        "Ctrl+N   New document\n" +
        "Ctrl+O   Open file\n" +
        "Ctrl+S   Save\n" +
        "Ctrl+Shift+S   Save as\n" +
        "Ctrl+F / Ctrl+H   Find / replace\n" +
        "F3 / Shift+F3   Next / previous match\n" +
        "Ctrl+Z / Ctrl+Y   Undo / redo\n" +
        "Ctrl+A / C / X / V   Select / copy / cut / paste\n" +
        "Ctrl+mouse wheel   Text size\n" +
        "F5   Insert date and time\n" +
        "Esc   Close search\n\n" +
        "One document per window. Files stay on your computer.", "GOT IT")));

      DockPanel status = new DockPanel();
      status.Margin = new Thickness(0, 12, 0, 0);
      DockPanel.SetDock(status, Dock.Bottom);
      root.Children.Add(status);
      message = Theme.Label("READY  /  Make room for a thought.", Theme.Muted, 11);
      status.Children.Add(message);
      TextBlock hints = Theme.Label("CTRL+S  SAVE    CTRL+F  FIND", Theme.Muted, 11);
      hints.HorizontalAlignment = HorizontalAlignment.Right;
      status.Children.Add(hints);

      Grid main = new Grid();
      // Three columns: a fixed 242-pixel sidebar, a 16-pixel gap, and the editor, which takes the
      // remaining width.
      main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(242) });
      main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
      main.ColumnDefinitions.Add(new ColumnDefinition());
      root.Children.Add(main);

      DockPanel side = new DockPanel();
      side.Margin = new Thickness(14);
      Border sideBorder = Theme.Box(side, new Thickness(0));
      main.Children.Add(sideBorder);
      StackPanel sideHead = new StackPanel();
      DockPanel.SetDock(sideHead, Dock.Top);
      side.Children.Add(sideHead);
      sideHead.Children.Add(Theme.Label("> YOUR COLLECTION", Theme.Green, 14));
      sideHead.Children.Add(new TextBlock { Text = "Keep the good stuff close.",
        Foreground = Theme.Muted, FontSize = 11, Margin = new Thickness(0, 8, 0, 22) });
      WrapPanel tabs = new WrapPanel();
      sideHead.Children.Add(tabs);
      favoritesTab = Theme.Button("FAVS", () => { favoritesView = true; RefreshLibrary(); });
      recentTab = Theme.Button("RECENT", () => { favoritesView = false; RefreshLibrary(); });
      tabs.Children.Add(favoritesTab);
      tabs.Children.Add(recentTab);
      StackPanel sideActions = new StackPanel();
      DockPanel.SetDock(sideActions, Dock.Bottom);
      side.Children.Add(sideActions);
      // Removes every case-insensitive copy of the selected path from whichever list is on screen.
      // It does nothing when the empty-list placeholder or no item is selected, because
      // SelectedPath then returns null.
      Button removeFromList = Theme.Button("REMOVE FROM LIST", () =>
      {
        string p = SelectedPath();
        if (p != null)
        {
          (favoritesView ? prefs.Favorites : prefs.Recent)
            .RemoveAll(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase));
          Persist(); RefreshLibrary();
        }
      });
      removeFromList.FontSize = 10;
      sideActions.Children.Add(removeFromList);
      sideActions.Children.Add(new TextBlock {
        Text = "Double-click a file to open.\nYour current file stays safe:\nwe ask before discarding edits.",
        Foreground = Theme.Muted, FontSize = 10, LineHeight = 17,
        Margin = new Thickness(0,16,0,0) });
      library = new ListBox { BorderThickness = new Thickness(0), Margin = new Thickness(0, 14, 0, 16) };
      side.Children.Add(library);
      // Double-click and Enter both open the selected path. LoadFile still asks about unsaved
      // edits before it replaces the document.
      library.MouseDoubleClick += (s,e) => { string p = SelectedPath(); if (p != null) LoadFile(p); };
      library.KeyDown += (s,e) =>
      {
        if (e.Key == Key.Return)
        {
          string p = SelectedPath(); if (p != null) LoadFile(p); e.Handled = true;
        }
      };

      DockPanel canvas = new DockPanel();
      Border canvasBorder = Theme.Box(canvas, new Thickness(0));
      Grid.SetColumn(canvasBorder, 2);
      main.Children.Add(canvasBorder);

      DockPanel docBar = new DockPanel();
      docBar.Margin = new Thickness(18, 14, 12, 14);
      DockPanel.SetDock(docBar, Dock.Top);
      canvas.Children.Add(docBar);
      star = Theme.Button("☆ FAVORITE", ToggleFavorite);
      DockPanel.SetDock(star, Dock.Right);
      docBar.Children.Add(star);
      StackPanel nameGroup = new StackPanel();
      docBar.Children.Add(nameGroup);
      filename = Theme.Label("Untitled.txt", Theme.Yellow, 16);
      nameGroup.Children.Add(filename);
      filepath = Theme.Label("UNSAVED DOCUMENT", Theme.Muted, 10);
      filepath.TextTrimming = TextTrimming.CharacterEllipsis;
      filepath.Margin = new Thickness(0, 6, 0, 0);
      nameGroup.Children.Add(filepath);

      // Starts collapsed. Every highlight routine checks this Visibility to decide whether matches
      // are collected at all.
      search = new StackPanel { Margin = new Thickness(16, 0, 16, 12), Visibility = Visibility.Collapsed };
      DockPanel.SetDock(search, Dock.Top);
      canvas.Children.Add(search);
      DockPanel findRow = new DockPanel();
      search.Children.Add(findRow);
      Button next = Theme.Button("NEXT ↓", () => Find(false));
      DockPanel.SetDock(next, Dock.Right); findRow.Children.Add(next);
      Button previous = Theme.Button("↑", () => Find(true));
      DockPanel.SetDock(previous, Dock.Right); findRow.Children.Add(previous);
      Button close = Theme.Button("×", CloseSearch);
      DockPanel.SetDock(close, Dock.Right); findRow.Children.Add(close);
      find = new TextBox { ToolTip = "Find text (case-insensitive)", Margin = new Thickness(0,0,8,0) };
      findRow.Children.Add(find);
      // Enter in the find box moves to the next match instead of inserting a line break.
      find.KeyDown += (s,e) => { if (e.Key == Key.Return) { Find(false); e.Handled = true; } };
      DockPanel replaceRow = new DockPanel();
      replaceRow.Margin = new Thickness(0, 7, 0, 0);
      search.Children.Add(replaceRow);
      Button all = Theme.Button("ALL", ReplaceAll);
      DockPanel.SetDock(all, Dock.Right); replaceRow.Children.Add(all);
      Button one = Theme.Button("REPLACE", ReplaceOne);
      DockPanel.SetDock(one, Dock.Right); replaceRow.Children.Add(one);
      replace = new TextBox { ToolTip = "Replacement text", Margin = new Thickness(0,0,8,0) };
      replaceRow.Children.Add(replace);

      DockPanel statusBar = new DockPanel();
      statusBar.Margin = new Thickness(16, 10, 16, 10);
      DockPanel.SetDock(statusBar, Dock.Bottom);
      canvas.Children.Add(statusBar);
      state = Theme.Label("● SAVED", Theme.Green, 11);
      statusBar.Children.Add(state);
      format = Theme.Label("UTF-8  /  CRLF", Theme.Muted, 11);
      DockPanel.SetDock(format, Dock.Right);
      statusBar.Children.Add(format);
      position = Theme.Label("Ln 1, Col 1", Theme.Muted, 11);
      position.HorizontalAlignment = HorizontalAlignment.Center;
      statusBar.Children.Add(position);

      // Undo history is capped at 300 units. Places that replace the whole document clear it by
      // switching IsUndoEnabled off and on.
      editor = new TextBox {
        AcceptsReturn = true, AcceptsTab = true,
        FontFamily = new FontFamily("Consolas"), FontSize = prefs.FontSize,
        BorderThickness = new Thickness(0,1,0,1),
        Padding = new Thickness(20, 18, 20, 18),
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        IsUndoEnabled = true, UndoLimit = 300
      };
      // CommandTarget routes each menu command to the editor, whatever element holds focus when
      // the menu opens.
      ContextMenu editMenu = new ContextMenu();
      foreach (var cmd in new [] { new { Name = "Undo", Cmd = ApplicationCommands.Undo },
                                   new { Name = "Redo", Cmd = ApplicationCommands.Redo },
                                   new { Name = "Cut", Cmd = ApplicationCommands.Cut },
                                   new { Name = "Copy", Cmd = ApplicationCommands.Copy },
                                   new { Name = "Paste", Cmd = ApplicationCommands.Paste },
                                   new { Name = "Select all", Cmd = ApplicationCommands.SelectAll } })
        editMenu.Items.Add(new MenuItem { Header = cmd.Name, Command = cmd.Cmd,
                                          CommandTarget = editor });
      editor.ContextMenu = editMenu;
      // The overlay shares the grid cell with the editor and is added second, so it is drawn on
      // top of the text.
      Grid editFrame = new Grid();
      editFrame.Children.Add(editor);
      searchLetters = new SearchLetters(editor);
      editFrame.Children.Add(searchLetters);
      canvas.Children.Add(editFrame);
      // Every edit, including undo and replace, rebuilds the match list before the status line is
      // refreshed.
      editor.TextChanged += delegate { RefreshSearchHighlights(); UpdateStatus(); };
      editor.SelectionChanged += delegate { ApplyMatchSelection(); UpdateStatus(); };
      // Keeps the selected match visible while keyboard focus is in the find box.
      editor.IsInactiveSelectionHighlightEnabled = true;
      // Live search: each change to the find text jumps to the first match in the document.
      find.TextChanged += delegate { FindFirst(); };
      // Ctrl plus the mouse wheel changes the size by one pixel per notch. The event is marked
      // handled so the editor does not also scroll.
      editor.PreviewMouseWheel += (s,e) => {
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) { Zoom(e.Delta > 0 ? 1 : -1); e.Handled = true; }
      };
      PreviewKeyDown += Keys;
      AllowDrop = true;
      // Advertises a copy effect only for file drops. Text drags and other data are refused.
      PreviewDragOver += (s,e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                                              ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
      // Only the first dropped path is opened; the status line says so when several were dropped.
      Drop += (s,e) => { string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                         if (paths != null && paths.Length > 0) { if (paths.Length > 1)
                           Tell("One file at a time — opening the first file."); LoadFile(paths[0]); }
                         e.Handled = true; };
      // Closing is cancelled when the user cancels the unsaved-changes prompt, or when the Save
      // option fails. Otherwise preferences are written before the window goes.
      Closing += (s,e) => {
        if (!CanLeave()) { e.Cancel = true; return; }
        Persist(); };
      // Initial sync of the wrap label, the sidebar and the status texts from prefs and the empty
      // document.
      ApplyWrap(); RefreshLibrary(); UpdateStatus();
      Loaded += (s,e) => { editor.Focus();
        if (!string.IsNullOrEmpty(initial)) LoadFile(initial); };
    }

    /// <summary>
    /// List items carry their full path in Tag. The disabled placeholder has no Tag, so it yields
    /// null just like having no selection.
    /// </summary>
    string SelectedPath()
    {
      ListBoxItem item = library.SelectedItem as ListBoxItem;
      return item == null ? null : item.Tag as string;
    }
    /// <summary>
    /// A failed preferences write is reported in the status line rather than thrown, so a toggle or
    /// a close never stops on it.
    /// </summary>
    void Persist() { try { prefs.Write(settingsPath); }
      catch (Exception ex) { Tell("Could not save preferences: " + ex.Message); } }
    void Tell(string text) { message.Text = text; message.ToolTip = text; }
    /// <summary>
    /// Rebuilds the sidebar from scratch. The active tab is drawn in yellow, and an empty list gets
    /// a disabled explanatory item.
    /// </summary>
    void RefreshLibrary()
    {
      library.Items.Clear();
      favoritesTab.Foreground = favoritesView ? Theme.Yellow : Theme.Cyan;
      recentTab.Foreground = favoritesView ? Theme.Cyan : Theme.Yellow;
      var source = favoritesView ? prefs.Favorites : prefs.Recent;
      foreach (string p in source)
      {
        StackPanel text = new StackPanel();
        TextBlock name = Theme.Label(Path.GetFileName(p), Theme.Green, 12);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(name);
        text.Children.Add(new TextBlock { Text = Path.GetDirectoryName(p), Foreground = Theme.Muted,
          FontSize = 10, Margin = new Thickness(0,5,0,0), TextTrimming = TextTrimming.CharacterEllipsis });
        library.Items.Add(new ListBoxItem { Content = text, Tag = p, ToolTip = p });
      }
      if (source.Count == 0)
        library.Items.Add(new ListBoxItem { IsEnabled = false, Content = new TextBlock {
          Text = favoritesView ? "No favourites yet.\n\nOpen a file and hit\n☆ FAVORITE to pin it here."
                               : "Nothing opened yet.\n\nYour last 20 files\nwill appear here.",
          Foreground = Theme.Muted, FontSize = 11, LineHeight = 19, TextWrapping = TextWrapping.Wrap } });
    }
    /// <summary>
    /// Moves the path to the front of the recent list, dropping case-insensitive duplicates and
    /// keeping at most 20 entries. For example, [a, B, c] after opening b becomes [b, a, c].
    /// </summary>
    void AddRecent(string p)
    {
      prefs.Recent.RemoveAll(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase));
      prefs.Recent.Insert(0, p);
      prefs.Recent = prefs.Recent.Take(20).ToList();
      Persist(); RefreshLibrary();
    }
    /// <summary>
    /// An untitled document must be saved first; if the save dialog is cancelled or the save fails,
    /// nothing changes. After that, the path is added to favourites or removed from them, matching
    /// paths without regard to case.
    /// </summary>
    void ToggleFavorite()
    {
      if (path == null && !Save(false)) return;
      if (prefs.Favorites.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
        prefs.Favorites.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
      else prefs.Favorites.Add(path);
      Persist(); RefreshLibrary(); UpdateStatus();
    }
    void ApplyWrap() { editor.TextWrapping = prefs.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
      wrap.Content = prefs.Wrap ? "WRAP: ON" : "WRAP: OFF"; }
    /// <summary>
    /// Clamps the size to 10–32 pixels. For example, 32 + 1 stays 32, and the clamped value is
    /// still persisted and reported.
    /// </summary>
    void Zoom(int delta) { prefs.FontSize = Math.Max(10, Math.Min(32, prefs.FontSize + delta));
      editor.FontSize = prefs.FontSize; Persist(); Tell("Text size: " + prefs.FontSize + " px"); }
    void UpdateStatus()
    {
      // Returns early until the editor box has been assigned.
      if (editor == null) return;
      string name = path == null ? "Untitled.txt" : Path.GetFileName(path);
      // The asterisk is shown both after the file name and before the window title.
      filename.Text = name + (Dirty ? " *" : ""); Title = (Dirty ? "* " : "") + name + " — Better Notepad";
      filepath.Text = path ?? "UNSAVED DOCUMENT"; filepath.ToolTip = path;
      state.Text = Dirty ? "● MODIFIED" : (path == null ? "● NEW FILE" : "● SAVED");
      state.Foreground = Dirty ? Theme.Yellow : Theme.Green;
      // Caret line and column. A line break is a '\n' or a lone '\r', and CRLF counts once, at its
      // '\n'. lastBreak holds the index of the last break, or -1 before any. For example, "ab\r\ncd"
      // with the caret at 5 gives Ln 2, Col 5 - 3 = 2.
      int caret = editor.CaretIndex, line = 1, lastBreak = -1;
      string before = editor.Text.Substring(0, caret);
      for (int i = 0; i < before.Length; i++)
        if (before[i] == '\n' || (before[i] == '\r' && (i + 1 >= before.Length || before[i + 1] != '\n'))) { line++; lastBreak = i; }
      // "N0" groups the character count with the current culture's thousands separator, e.g.
      // 12,345.
      position.Text = "Ln " + line + ", Col " + (caret - lastBreak) + "  /  " + editor.Text.Length.ToString("N0") + " chars";
      // The label comes from the line ending recorded at load. Any value other than "\r\n" or "\n"
      // is shown as CR.
      format.Text = encoding.WebName.ToUpperInvariant() + "  /  " +
        (newline == "\r\n" ? "CRLF" : newline == "\n" ? "LF" : "CR");
      star.Content = path != null && prefs.Favorites.Any(p => string.Equals(p, path,
        StringComparison.OrdinalIgnoreCase)) ? "★ FAVORITED" : "☆ FAVORITE";
    }

    /// <summary>
    /// Returns true when there are no edits, when the user picks Discard, or when Save succeeds.
    /// Cancel, a failed or cancelled save, or any other answer from Theme.Ask returns false.
    /// </summary>
    bool CanLeave()
    {
      if (!Dirty) return true;
      string answer = Theme.Ask(this, "Unsaved changes", "Save changes to " +
        (path == null ? "Untitled.txt" : Path.GetFileName(path)) + " before continuing?",
        "Save", "Discard", "Cancel");
      return answer == "Discard" || (answer == "Save" && Save(false));
    }
    void New()
    {
      if (!CanLeave()) return;
      // Switching undo off and back on empties the undo stack, so Ctrl+Z cannot bring back the
      // previous document's text.
      path = null; savedText = ""; editor.Text = ""; editor.IsUndoEnabled = false; editor.IsUndoEnabled = true;
      encoding = new UTF8Encoding(false, true); newline = "\r\n"; UpdateStatus(); editor.Focus();
      Tell("NEW DOCUMENT  /  Start anywhere.");
    }
    /// <summary>
    /// Only a dialog result of true leads to loading; the dialog starts from the current path. Save
    /// passes true as the second argument, and this call passes false.
    /// </summary>
    void Open()
    {
      FilePicker dialog = new FilePicker(this, false, path);
      if (dialog.ShowDialog() == true) LoadFile(dialog.Result);
    }
    void LoadFile(string p)
    {
      try
      {
        // The path is normalised so that the case-insensitive comparison with the open path also
        // catches relative or differently written forms. That check comes before CanLeave, so
        // reopening the same file never prompts.
        p = Path.GetFullPath(p);
        if (string.Equals(path, p, StringComparison.OrdinalIgnoreCase))
        { Tell("That file is already open."); editor.Focus(); return; }
        if (!CanLeave()) return;
        // The limit is 20 × 1024 × 1024 = 20,971,520 bytes, checked from the file size before any
        // reading.
        if (new FileInfo(p).Length > 20 * 1024 * 1024)
        { Theme.Ask(this, "File too large", "This editor supports text files up to 20 MB.", "OK"); return; }
        TextFile loaded = TextFile.Read(p);
        path = p; encoding = loaded.Encoding; newline = loaded.Newline;
        // savedText is taken from the box after assignment, so Dirty compares against exactly what
        // the editor holds.
        editor.Text = loaded.Text; savedText = editor.Text; diskWrite = File.GetLastWriteTimeUtc(p);
        editor.IsUndoEnabled = false; editor.IsUndoEnabled = true; editor.CaretIndex = 0;
        UpdateStatus(); AddRecent(p); editor.Focus(); Tell("OPENED  /  " + Path.GetFileName(p));
      }
      catch (Exception ex) { Theme.Ask(this, "Cannot open file", ex.Message, "OK"); }
    }
    /// <summary>
    /// Returns true only when the text reached disk. The return value lets CanLeave, ToggleFavorite
    /// and closing go ahead or stop.
    /// </summary>
    bool Save(bool saveAs)
    {
      string target = path;
      if (saveAs || target == null)
      {
        FilePicker dialog = new FilePicker(this, true, path);
        if (dialog.ShowDialog() != true) return false;
        target = dialog.Result;
      }
      try
      {
        // The external-change check applies only when writing back to the open file. A Save As to
        // a new name skips it.
        if (string.Equals(target, path, StringComparison.OrdinalIgnoreCase) && File.Exists(target) &&
            File.GetLastWriteTimeUtc(target) != diskWrite)
          if (Theme.Ask(this, "File changed on disk", "Another program changed this file since you opened it. Overwrite it with your current text?", "Overwrite", "Cancel") != "Overwrite") return false;
        // An encoder exception means the text has characters the file's encoding cannot represent.
        // The user may retry as UTF-8 without a BOM, and the encoding field switches only after
        // that write succeeds.
        try { TextFile.Write(target, editor.Text, encoding, newline); }
        catch (EncoderFallbackException)
        {
          if (Theme.Ask(this, "Save as UTF-8?", "This file's original encoding cannot represent some characters. Save as UTF-8 to preserve them?", "Use UTF-8", "Cancel") != "Use UTF-8") return false;
          UTF8Encoding replacement = new UTF8Encoding(false, true);
          TextFile.Write(target, editor.Text, replacement, newline); encoding = replacement;
        }
        // After Save As, the window is bound to the new path, and the new path joins the recent
        // list.
        path = target; savedText = editor.Text; diskWrite = File.GetLastWriteTimeUtc(path); AddRecent(path);
        UpdateStatus(); Tell("SAVED  /  " + DateTime.Now.ToString("HH:mm:ss")); return true;
      }
      catch (Exception ex)
      {
        // Any other failure leaves path, savedText and the editor text as they were, so the edits
        // remain unsaved and Dirty stays true.
        Theme.Ask(this, "Cannot save file", ex.Message + "\n\nYour edits are still open. Try Save as to another location.", "OK");
        return false;
      }
    }
    /// <summary>
    /// Always shows the bar, never hides it. The selected text, if any, seeds the find box, and
    /// FindFirst is also called directly because assigning an unchanged text raises no TextChanged.
    /// </summary>
    void ToggleSearch()
    {
      search.Visibility = Visibility.Visible;
      if (editor.SelectionLength > 0) find.Text = editor.SelectedText;
      FindFirst(); find.Focus(); find.SelectAll();
    }
    /// <summary>
    /// Passing null to BeginAnimation stops the gradient animation. The selection brush, opacity
    /// and inactive-highlight resource go back to their defaults, so the normal selection look
    /// returns.
    /// </summary>
    void ClearSearchHighlight()
    {
      if (searchRainbow != null && searchRainbow.Transform != null)
        searchRainbow.Transform.BeginAnimation(TranslateTransform.XProperty, null);
      searchRainbow = null;
      searchLetters.Clear();
      editor.ClearValue(TextBoxBase.SelectionBrushProperty);
      editor.ClearValue(TextBoxBase.SelectionOpacityProperty);
      editor.Resources.Remove(SystemColors.InactiveSelectionHighlightBrushKey);
    }
    void CloseSearch()
    {
      search.Visibility = Visibility.Collapsed; ClearSearchHighlight(); editor.Focus();
    }
    void RefreshSearchHighlights()
    {
      // Always clears first, so a hidden bar or an empty query leaves no highlight behind.
      ClearSearchHighlight();
      if (search.Visibility != Visibility.Visible || find.Text.Length == 0) return;
      int start = 0;
      // Collects non-overlapping case-insensitive matches in ascending order; for example, "aa" in
      // "aaaa" gives 0 and 2. The ascending order is what the BinarySearch in ApplyMatchSelection
      // relies on.
      while ((start = editor.Text.IndexOf(find.Text, start,
        StringComparison.OrdinalIgnoreCase)) >= 0)
      {
        searchLetters.Matches.Add(start);
        start += find.Text.Length;
      }
      if (searchLetters.Matches.Count == 0) return;
      // A 160-pixel gradient in absolute units, mirrored beyond its ends, so the colours repeat
      // across the text.
      searchRainbow = new LinearGradientBrush {
        MappingMode = BrushMappingMode.Absolute,
        StartPoint = new Point(0, 0), EndPoint = new Point(160, 0),
        SpreadMethod = GradientSpreadMethod.Reflect
      };
      var colours = new [] { Colors.Cyan, Colors.DodgerBlue, Colors.MediumPurple,
        Colors.HotPink, Colors.OrangeRed, Colors.Gold, Colors.LimeGreen, Colors.Cyan };
      // The eight stops sit at i/7, i.e. 0, 0.143, 0.286 … 1; cyan at both ends joins the mirrored
      // repeats smoothly.
      for (int i = 0; i < colours.Length; i++)
        searchRainbow.GradientStops.Add(new GradientStop(colours[i], i / (double)(colours.Length - 1)));
      var gradientShift = new TranslateTransform();
      // Slides the gradient from −100 to 100 pixels over 1.8 s and back, forever.
      gradientShift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(
        -100, 100, TimeSpan.FromSeconds(1.8)) { AutoReverse = true,
        RepeatBehavior = RepeatBehavior.Forever });
      searchRainbow.Transform = gradientShift;
      // A sub-pixel jitter of ±0.65 px horizontally every 0.17 s and ±0.35 px vertically every
      // 0.23 s, each reversing forever.
      searchLetters.Shake = new TranslateTransform();
      searchLetters.Shake.BeginAnimation(TranslateTransform.XProperty,
        new DoubleAnimation(-0.65, 0.65, TimeSpan.FromSeconds(0.17)) {
          AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
      searchLetters.Shake.BeginAnimation(TranslateTransform.YProperty,
        new DoubleAnimation(-0.35, 0.35, TimeSpan.FromSeconds(0.23)) {
          AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
      searchLetters.Length = find.Text.Length; searchLetters.Rainbow = searchRainbow;
      searchLetters.InvalidateVisual();
      ApplyMatchSelection();
    }
    void ApplyMatchSelection()
    {
      // The native selection is hidden only when it covers exactly one collected match, so the
      // overlay's colours show through. For example, with matches [0, 11] and length 5, a
      // selection of 11..16 is hidden, but 12..17 or 11..15 keeps the normal highlight.
      bool matchIsSelected = searchRainbow != null && editor.SelectionLength ==
        searchLetters.Length && searchLetters.Matches.BinarySearch(editor.SelectionStart) >= 0;
      if (matchIsSelected)
      {
        editor.SelectionBrush = Brushes.Transparent;
        editor.SelectionOpacity = 0;
        editor.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = Brushes.Transparent;
      }
      else
      {
        editor.ClearValue(TextBoxBase.SelectionBrushProperty);
        editor.ClearValue(TextBoxBase.SelectionOpacityProperty);
        editor.Resources.Remove(SystemColors.InactiveSelectionHighlightBrushKey);
      }
    }
    void HighlightMatch(int index)
    {
      // Highlights are rebuilt on demand when they were cleared, for example after the bar was
      // closed and F3 reopened it.
      if (searchRainbow == null) RefreshSearchHighlights();
      editor.Select(index, find.Text.Length);
      // Scrolls the line holding the match start into view.
      editor.ScrollToLine(editor.GetLineIndexFromCharacterIndex(index));
      Tell(searchLetters.Matches.Count + " MATCHES  /  F3 next · Shift+F3 previous · Case-insensitive");
    }
    /// <summary>
    /// Always searches from the document start, not from the caret. An empty query or no match
    /// removes the selection and explains why in the status line.
    /// </summary>
    void FindFirst()
    {
      if (search.Visibility != Visibility.Visible) return;
      RefreshSearchHighlights();
      int start = find.Text.Length == 0 ? -1
        : editor.Text.IndexOf(find.Text, StringComparison.OrdinalIgnoreCase);
      if (start >= 0) HighlightMatch(start);
      else
      {
        ClearSearchHighlight(); editor.Select(editor.CaretIndex, 0);
        Tell(find.Text.Length == 0 ? "Enter text to find." : "No matches for “" + find.Text + "”.");
      }
    }
    /// <summary>
    /// Searching forward starts at the end of the current selection and wraps to the first match.
    /// Searching backward ends before the selection start and wraps to the last match. For example,
    /// in "Alpha beta ALPHA" with 11..16 selected, a forward search from 16 finds nothing and wraps
    /// to 0.
    /// </summary>
    void Find(bool backwards)
    {
      // F3 also works with the bar closed; it is shown again, as matches are only collected and
      // counted while it is visible.
      search.Visibility = Visibility.Visible;
      if (string.IsNullOrEmpty(find.Text))
      { find.Focus(); Tell("Enter text to find."); return; }
      string haystack = editor.Text;
      int begin = backwards ? editor.SelectionStart - 1
                            : editor.SelectionStart + editor.SelectionLength;
      int found = -1;
      if (backwards)
      {
        // LastIndexOf needs a start index inside the string. An empty text or a selection at 0
        // (begin −1) goes straight to the wrap search.
        if (begin >= 0 && haystack.Length > 0)
          found = haystack.LastIndexOf(find.Text, Math.Min(begin, haystack.Length - 1),
                                       StringComparison.OrdinalIgnoreCase);
        if (found < 0) found = haystack.LastIndexOf(find.Text, StringComparison.OrdinalIgnoreCase);
      }
      else
      {
        // Clamping to the text length keeps IndexOf valid, e.g. after the text became shorter than
        // the old selection end.
        found = haystack.IndexOf(find.Text, Math.Min(begin, haystack.Length), StringComparison.OrdinalIgnoreCase);
        if (found < 0) found = haystack.IndexOf(find.Text, StringComparison.OrdinalIgnoreCase);
      }
      if (found < 0)
      {
        ClearSearchHighlight(); editor.Select(editor.CaretIndex, 0);
        Tell("No matches for “" + find.Text + "”."); return;
      }
      editor.Focus(); HighlightMatch(found);
    }
    void ReplaceOne()
    {
      // Replaces only when the selection equals the query, ignoring case, and then moves on to the
      // next match. The first press with no match selected just finds one.
      if (find.Text.Length == 0) { find.Focus(); return; }
      if (string.Equals(editor.SelectedText, find.Text, StringComparison.OrdinalIgnoreCase))
        editor.SelectedText = replace.Text;
      Find(false);
    }
    void ReplaceAll()
    {
      if (find.Text.Length == 0) { find.Focus(); return; }
      // Builds the new text in a single pass of non-overlapping matches. For example, "Alpha beta
      // ALPHA" with "alpha" → "Note" gives "Note beta Note" and a count of 2.
      string source = editor.Text; StringBuilder built = new StringBuilder();
      int reading = 0, count = 0, found;
      while ((found = source.IndexOf(find.Text, reading, StringComparison.OrdinalIgnoreCase)) >= 0)
      { built.Append(source, reading, found - reading); built.Append(replace.Text);
        reading = found + find.Text.Length; count++; }
      built.Append(source, reading, source.Length - reading);
      // The editor is touched only when something matched, so a zero count leaves the text, the
      // undo stack and Dirty unchanged.
      if (count > 0)
      {
        // Wrapping the whole replacement in one change block makes it a single undo unit, so one
        // Undo restores the old text.
        editor.BeginChange();
        try { editor.SelectAll(); editor.SelectedText = built.ToString(); }
        finally { editor.EndChange(); }
        editor.Select(0,0);
      }
      Tell("REPLACED  /  " + count + " matches");
    }
    /// <summary>
    /// Attached to the window's PreviewKeyDown, so the shortcuts run before the focused text box
    /// handles the key. Keys that match nothing return unhandled and reach the control.
    /// </summary>
    void Keys(object sender, KeyEventArgs e)
    {
      bool control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
      bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
      if (control && e.Key == Key.N) New();
      else if (control && e.Key == Key.O) Open();
      else if (control && e.Key == Key.S) Save(shift);
      else if (control && (e.Key == Key.F || e.Key == Key.H)) ToggleSearch();
      else if (e.Key == Key.F3) Find(shift);
      else if (e.Key == Key.Escape && search.Visibility == Visibility.Visible) CloseSearch();
      else if (e.Key == Key.F5) editor.SelectedText = DateTime.Now.ToString("HH:mm dd/MM/yyyy");
      else return;
      e.Handled = true;
    }
    /// <summary>
    /// Drives find, wraparound, reverse search, replace-all, dirty tracking and undo on a fixed
    /// sample, throwing on the first mismatch. It then empties the document and the boxes.
    /// </summary>
    internal void CheckEditing()
    {
      editor.Text = "Alpha beta ALPHA"; editor.IsUndoEnabled = false; editor.IsUndoEnabled = true;
      find.Text = "alpha"; editor.Select(0,0);
      // Matches are at 0 and 11, so the steps expect 0, 11, a wrap back to 0, and a reverse wrap
      // to 11.
      Find(false); if (editor.SelectionStart != 0 || editor.SelectionLength != 5) throw new Exception("Find first match failed");
      Find(false); if (editor.SelectionStart != 11) throw new Exception("Find next match failed");
      Find(false); if (editor.SelectionStart != 0) throw new Exception("Search wraparound failed");
      Find(true); if (editor.SelectionStart != 11) throw new Exception("Reverse search failed");
      replace.Text = "Note"; ReplaceAll();
      if (editor.Text != "Note beta Note") throw new Exception("Replace all failed");
      if (!Dirty) throw new Exception("Modified-state tracking failed");
      editor.Undo();
      if (editor.Text != "Alpha beta ALPHA") throw new Exception("Replace all undo failed: [" + editor.Text + "] CanUndo=" + editor.CanUndo);
      editor.Text = ""; editor.IsUndoEnabled = false; editor.IsUndoEnabled = true;
      find.Text=""; replace.Text=""; UpdateStatus();
    }
    /// <summary>
    /// Runs the live-search behaviour through editing, undo, clearing and closing, throwing on the
    /// first mismatch. It ends with the bar open on a short sample, which is the state Program
    /// renders into the editor preview.
    /// </summary>
    internal void CheckLiveSearch()
    {
      // Eighty filler lines come between the two matches at the end.
      editor.Text = "Search starts here.\r\n" + string.Concat(Enumerable.Repeat(
        "A little room for your thoughts.\r\n", 80)) +
        "First rainbow match.\r\nSecond RAINBOW match.";
      // Setting find.Text fires FindFirst through TextChanged, so the first match must be selected
      // even though the caret was at the end.
      editor.Select(editor.Text.Length, 0); search.Visibility = Visibility.Visible; find.Text = "rainbow";
      int first = editor.Text.IndexOf("rainbow", StringComparison.OrdinalIgnoreCase);
      if (editor.SelectionStart != first || editor.SelectedText != "rainbow")
        throw new Exception("Live search did not select the first match from the end of the document");
      if (!editor.IsInactiveSelectionHighlightEnabled || searchRainbow == null ||
          !searchRainbow.Transform.HasAnimatedProperties)
        throw new Exception("Animated inactive rainbow highlight missing");
      if (editor.SelectionOpacity != 0 || searchLetters.Rainbow != searchRainbow ||
          searchLetters.Length != find.Text.Length)
        throw new Exception("Rainbow must paint only the matched letters, with no selection background");
      if (searchLetters.Matches.Count != 2 || searchLetters.Shake == null ||
          !searchLetters.Shake.HasAnimatedProperties)
        throw new Exception("Every case-insensitive match must have rainbow and shake animations");
      Find(false); if (editor.SelectionStart <= first) throw new Exception("Next match failed after live search");
      editor.Select(editor.Text.Length, 0); editor.SelectedText = "\r\nOne more rainbow.";
      if (searchLetters.Matches.Count != 3) throw new Exception("Editing did not refresh all search matches");
      editor.Undo();
      if (searchLetters.Matches.Count != 2) throw new Exception("Undo did not refresh search matches");
      find.Text = "not found";
      if (editor.SelectionLength != 0 || searchRainbow != null) throw new Exception("Unmatched search retained stale highlight");
      find.Text = ""; if (searchRainbow != null) throw new Exception("Empty search retained rainbow animation");
      find.Text = "rainbow"; CloseSearch(); if (searchRainbow != null) throw new Exception("Closing search retained rainbow animation");
      if (searchLetters.Shake != null || searchLetters.Matches.Count != 0)
        throw new Exception("Closing search retained shake animations or match positions");
      // With the bar closed, F3 must reopen it and collect both matches again.
      Find(false); if (searchLetters.Matches.Count != 2) throw new Exception("F3 after closing search did not count the matches");
      search.Visibility = Visibility.Visible; FindFirst(); editor.Select(0, 0);
      if (searchRainbow == null || searchLetters.Matches.Count != 2)
        throw new Exception("All-match effects should remain while moving the caret");
      editor.Text = "Find a little colour in your notes.\r\n\r\n" +
        "The rainbow follows the word you find.\r\n" +
        "Keep typing to jump straight to the first match.\r\n\r\n" +
        "Another rainbow is waiting further down.";
      // Clearing the query first makes the next assignment a real change, so TextChanged runs
      // FindFirst on the new sample even though the query was already "rainbow".
      search.Visibility = Visibility.Visible; find.Text = ""; find.Text = "rainbow";
    }
  }
}
