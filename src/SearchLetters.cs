using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BetterNotepad {
	/// <summary>
	/// Highlights and optionally shakes characters in a text editor
	/// </summary>
	public class SearchLetters : FrameworkElement {
		private readonly TextBox editor;
		/// <summary>
		/// Keep sorted ascending, because rendering finds the first visible match by binary search.
		/// </summary>
		public readonly List<int> Matches = new List<int>();
		public int Length;
		public Brush Rainbow;
		public TranslateTransform Shake;

		/// <summary>
		/// Creates the highlighter around a given text box
		/// </summary>
		public SearchLetters(TextBox textBox) {
			editor = textBox;
			// Lets mouse input reach the editor beneath.
			IsHitTestVisible = false;
			ClipToBounds = true;

			// Fires often, so only repaint while highlighting is active.
			editor.LayoutUpdated += (sender, e) => {
				if (Rainbow != null) {
					InvalidateVisual();
				}
			};
			editor.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((sender, e) => {
				// Repaint the highlights when scrolling
				InvalidateVisual();
			}));
		}

		protected override void OnRender(DrawingContext dc) {
			// Clip to the inside of the text box
			if (Rainbow == null || Length == 0 || Matches.Count == 0) {
				return;
			}
			var scrollViewer = editor.Template.FindName("PART_ContentHost", editor) as ScrollViewer;
			double right = ActualWidth - editor.Padding.Right - (scrollViewer != null && scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible ? SystemParameters.VerticalScrollBarWidth : 0);
			double bottom = ActualHeight - editor.Padding.Bottom - (scrollViewer != null && scrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible ? SystemParameters.HorizontalScrollBarHeight : 0);
			// Math.Max keeps the clip from getting a negative size when the control is smaller
			// than its padding.
			dc.PushClip(new RectangleGeometry(new Rect(new Point(editor.Padding.Left, editor.Padding.Top), new Point(Math.Max(editor.Padding.Left, right), Math.Max(editor.Padding.Top, bottom)))));

			// Get a list of geometry to draw for the found matches
			var toDraw = new List<Geometry>();
			int start = editor.GetCharacterIndexFromPoint(new Point(editor.Padding.Left, editor.Padding.Top), true);
			int end = editor.GetCharacterIndexFromPoint(new Point(right, bottom), true);
			if (start < 0) {
				start = 0;
			}
			// If the bottom corner lookup gives an index before the top one, use the end of the
			// text.
			if (end < start) {
				end = editor.Text.Length;
			}
			// Process the matches that are visible
			int match = Matches.BinarySearch(Math.Max(0, start - Length));
			// Searching from start minus Length also catches a match that begins above the view
			// but runs into it. The complement gives the index of the first match at or after that
			// point.
			if (match < 0) {
				match = ~match;
			}
			for (; match < Matches.Count && Matches[match] <= end; match++) {
				// Process each character in the match
				for (int i = Matches[match]; i < Math.Min(Matches[match] + Length, editor.Text.Length); ) {
					string character = StringInfo.GetNextTextElement(editor.Text, i);
					var letterBounds = editor.GetRectFromCharacterIndex(i);
					var nextLetterBounds = editor.GetRectFromCharacterIndex(i + character.Length);
					// Steps by whole text elements, so a surrogate pair or combining sequence is
					// drawn as one glyph.
					i += character.Length;
					// Skip newline and tab characters
					if (letterBounds.IsEmpty || character == "\r\n" || character == "\r" || character == "\n" || character == "\t" ||
							// Skip characters that are out of view
							letterBounds.Bottom < editor.Padding.Top || letterBounds.Top > bottom) {
						continue;
					}
					var format = new FormattedText(character, CultureInfo.CurrentUICulture, editor.FlowDirection, new Typeface(editor.FontFamily, editor.FontStyle, editor.FontWeight, editor.FontStretch), editor.FontSize, Brushes.White, VisualTreeHelper.GetDpi(editor).PixelsPerDip);
					// Fix the scale of the match from the editor
					double width = !nextLetterBounds.IsEmpty && Math.Abs(nextLetterBounds.Top - letterBounds.Top) < 1 && nextLetterBounds.Left > letterBounds.Left ?
						nextLetterBounds.Left - letterBounds.Left : format.WidthIncludingTrailingWhitespace;
					// Cover up the text
					dc.DrawRectangle(editor.Background, null, new Rect(letterBounds.Left, letterBounds.Top, width, letterBounds.Height));
					toDraw.Add(format.BuildGeometry(new Point(letterBounds.Left, letterBounds.Top + (letterBounds.Height - format.Height) / 2)));
				}
			}
			// Shake the letters so they aren't keyboard aligned
			if (Shake != null) {
				// Pushed after the cover rectangles, so the covers stay over the original letters
				// and only the new glyphs move.
				dc.PushTransform(Shake);
			}
			// Set their colour to rainbow
			foreach (var r in toDraw) {
				dc.DrawGeometry(Rainbow, null, r);
			}
			if (Shake != null) {
				dc.Pop();
			}
			// Removes the clip pushed above.
			dc.Pop();
		}

		/// <summary>
		/// Resets the highlights
		/// </summary>
		public void Clear() {
			if (Shake != null) {
				Shake.BeginAnimation(TranslateTransform.XProperty, null);
				Shake.BeginAnimation(TranslateTransform.YProperty, null);
			}
			Shake = null;
			Rainbow = null;
			Length = 0;
			Matches.Clear();
			InvalidateVisual();
		}
	}
}
