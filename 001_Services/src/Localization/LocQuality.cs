/*
 * Walks a live WPF visual tree to list the resource strings it shows and to find text blocks whose
 * text does not fit. VisibleStrings takes keys from the LocKey markers on elements. For used keys
 * with no marker, it uses MatchShown to match their text against the text of the visible
 * TextBlocks it passed. FindClipped walks the tree the same way and hands each visible TextBlock
 * to Check. Check measures the text with FormattedText, compares it with the block's size and
 * layout clip, and names the source key through KeyOf. Both walks skip hidden subtrees, stop after
 * a set number of elements, and swallow any exception while keeping what was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Services.Localization
{
    /// <summary>
    /// One piece of text the app shows, with the key it came from.
    /// </summary>
    public sealed class ShownString
    {
        public ShownString(string key, string text) { Key = key; Text = text; }
        public string Key { get; }
        public string Text { get; }
        public override string ToString() => Key + " = " + Text;
    }

    /// <summary>A line of text that does not fit where its page put it.</summary>
    public sealed class ClipFinding
    {
        public ClipFinding(string key, string text, string kind, double need, double have)
        { Key = key; Text = text; Kind = kind; Need = need; Have = have; }
        public string Key { get; }
        public string Text { get; }
        public string Kind { get; }
        public double Need { get; }
        public double Have { get; }
        /// <summary>
        /// Need and Have print rounded to whole pixels, and an empty key prints as "(no key)".
        /// </summary>
        public override string ToString() => Kind + " " + (Key.Length > 0 ? Key : "(no key)") + " need " + Math.Round(Need) + " have " + Math.Round(Have) + ": " + Text;
    }

    /// <summary>
    /// Reads the text back out of a live visual tree: which strings are shown, and
    /// which of them do not fit.
    /// </summary>
    public static class LocQuality
    {
        /// <summary>
        /// Every string this tree takes from the resource file, with the key it was
        /// written under. Keys come from the elements' markers; a used key with no
        /// marker is found from the tree's own text. Tooltips are skipped.
        /// </summary>
        public static List<ShownString> VisibleStrings(DependencyObject root, int maxItems = 200, int maxElements = 6000)
        {
            var result = new List<ShownString>();
            // Ordinal set of keys already listed, so a key named by several elements, or by both a
            // marker and a text match, appears once.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            // The text of every visible TextBlock walked, in walk order, for the second pass to
            // match unmarked keys against.
            var texts = new List<string>();
            var walked = 0;
            void Walk(DependencyObject o)
            {
                // Hidden elements count too. Once maxElements is passed, every further call
                // returns at once, so a huge tree is cut short rather than walked whole.
                if (++walked > maxElements) return;
                // Returning here also skips the children, so nothing inside a hidden panel is
                // listed.
                if (o is UIElement ue && !ue.IsVisible) return;
                // The marker holds ';'-separated property=key pairs such as "Text=a;ToolTip=b". A
                // part with no '=', or starting with it, is skipped, and the key is everything
                // after the first '='.
                var raw = LocKey.GetKeys(o);
                if (!string.IsNullOrEmpty(raw))
                    foreach (var part in raw.Split(';'))
                    {
                        var cut = part.IndexOf('=');
                        if (cut <= 0) continue;
                        var prop = part.Substring(0, cut);
                        var key = part.Substring(cut + 1);
                        if (prop == "ToolTip") continue;
                        // The text listed is Loc.T(key) in the current language, not whatever the
                        // element displays.
                        if (keys.Add(key)) result.Add(new ShownString(key, Loc.T(key)));
                    }
                if (o is TextBlock t && !string.IsNullOrWhiteSpace(t.Text)) texts.Add(t.Text);
                // VisualTreeHelper only accepts Visual and Visual3D, so any other object is a leaf
                // here.
                if (o is Visual || o is System.Windows.Media.Media3D.Visual3D)
                    for (var i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++) Walk(VisualTreeHelper.GetChild(o, i));
            }
            // An exception mid-walk ends the walk, but everything collected so far is kept.
            try { Walk(root); } catch (Exception) { }
            // Second pass over keys the app has used but no marker named. It runs in ordinal order
            // so the result is the same each run, and once maxItems entries exist it only skips.
            foreach (var key in Loc.UsedKeys.OrderBy(x => x, StringComparer.Ordinal))
            {
                if (keys.Contains(key) || result.Count >= maxItems) continue;
                // The text listed for such a key is the matched screen text with its placeholders
                // filled in, not the template.
                var text = MatchShown(Loc.T(key), texts);
                if (text != null && keys.Add(key)) result.Add(new ShownString(key, text));
            }
            // The marker pass alone can exceed maxItems, so the list is cut to size here.
            return result.Take(maxItems).ToList();
        }

        /// <summary>
        /// The shown text a template was composed into: without placeholders, the
        /// exact text; with them, the first text that holds every trimmed piece of
        /// at least three characters between the placeholders, in order.
        /// </summary>
        public static string MatchShown(string template, IEnumerable<string> visibleTexts)
        {
            if (string.IsNullOrWhiteSpace(template)) return null;
            // A template with no placeholders needs an exact ordinal match, and the first equal
            // text wins.
            if (!Placeholder.IsMatch(template)) return visibleTexts.FirstOrDefault(t => t == template);
            // Example: "Deleted {0} of {1} files" gives the pieces "Deleted" and "files"; "of" is
            // dropped as shorter than three. So "Deleted 3 of 5 files" matches, because "Deleted"
            // and then "files" occur in that order.
            var parts = Placeholder.Split(template).Select(p => p.Trim()).Where(p => p.Length >= 3).ToList();
            // A template whose fixed text is all short, like "{0}: {1}", has nothing to look for
            // and matches nothing rather than everything.
            if (parts.Count == 0) return null;
            foreach (var text in visibleTexts)
            {
                var at = 0;
                var ok = true;
                foreach (var part in parts)
                {
                    // Each piece is searched for only after the end of the previous one, which
                    // enforces the template's order.
                    var found = text.IndexOf(part, at, StringComparison.Ordinal);
                    if (found < 0) { ok = false; break; }
                    at = found + part.Length;
                }
                if (ok) return text;
            }
            return null;
        }

        /// <summary>
        /// Every visible <see cref="TextBlock"/> whose text would be cut off or
        /// trimmed. The inside of text and password boxes is not walked.
        /// </summary>
        public static List<ClipFinding> FindClipped(DependencyObject root, int maxElements = 6000)
        {
            var result = new List<ClipFinding>();
            var walked = 0;
            void Walk(DependencyObject o)
            {
                if (++walked > maxElements) return;
                if (o is UIElement ue && !ue.IsVisible) return;
                if (o is TextBlock tb)
                {
                    var f = Check(tb);
                    if (f != null) result.Add(f);
                }
                // A text or password box is not a TextBlock, and its template is not entered, so
                // nothing inside it is reported.
                if (o is PasswordBox || o is TextBox) return;
                // Unlike VisibleStrings, this walk descends only through Visual, not Visual3D.
                if (o is Visual)
                    for (var i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++) Walk(VisualTreeHelper.GetChild(o, i));
            }
            try { Walk(root); } catch (Exception) { }
            return result;
        }

        /// <summary>Whether the text would not fit. One logical line is measured on one line; a wrapping block is measured against the width it actually has.</summary>
        public static ClipFinding Check(TextBlock tb)
        {
            var text = tb.Text;
            // Blank text, or a block laid out under one pixel in either direction, is not judged.
            if (string.IsNullOrWhiteSpace(text) || tb.ActualWidth < 1 || tb.ActualHeight < 1) return null;
            if (InsideHorizontalScroll(tb)) return null; // it scrolls rather than clips
            // Padding is taken off the laid-out size, because the text only gets the space inside
            // it.
            var width = tb.ActualWidth - tb.Padding.Left - tb.Padding.Right;
            var height = tb.ActualHeight - tb.Padding.Top - tb.Padding.Bottom;
            FormattedText ft;
            try
            {
                // The text is measured in Loc.Culture with the block's own font and flow
                // direction. The brush does not affect size. A font that fails to build means the
                // block is not judged.
                ft = new FormattedText(text, Loc.Culture, tb.FlowDirection,
                    new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, Brushes.Black);
            }
            catch (Exception) { return null; }
            // The kind only says whether the block trims its overflow with an ellipsis; the
            // measurement is the same either way.
            var kind = tb.TextTrimming != TextTrimming.None ? "trimmed" : "clipped";
            double need, have;
            if (tb.TextWrapping == TextWrapping.NoWrap)
            {
                // One-line case: the text's natural width against the width available. For
                // example, 120 needed against 100 available is reported.
                need = ft.Width; have = width;
            }
            else
            {
                // In the wrapping case the text is wrapped at the available width, kept at least 1
                // when padding eats it all, and its height is compared with the height available.
                ft.MaxTextWidth = Math.Max(1, width);
                need = ft.Height; have = height;
                // A single word wider than the line makes the wrapped width exceed the line, and
                // that is reported as a width problem instead of height.
                if (ft.Width > width + 1.5) { need = ft.Width; have = width; }
            }
            // The 1.5 px tolerance absorbs layout rounding: needing 101 against 100 passes, while
            // 102 is reported.
            if (need > have + 1.5) return new ClipFinding(KeyOf(tb), text, kind, need, have);
            // Text can fit its own box while a parent gives the box less room. The layout clip
            // shows this, and a clip narrower or shorter than the smaller of text and box is
            // reported as "clipped" whatever the trimming.
            var clip = LayoutInformation.GetLayoutClip(tb);
            if (clip != null && !clip.Bounds.IsEmpty)
            {
                if (clip.Bounds.Width + 1.5 < Math.Min(ft.Width, tb.ActualWidth)) return new ClipFinding(KeyOf(tb), text, "clipped", Math.Min(ft.Width, tb.ActualWidth), clip.Bounds.Width);
                if (clip.Bounds.Height + 1.5 < Math.Min(ft.Height, tb.ActualHeight)) return new ClipFinding(KeyOf(tb), text, "clipped", Math.Min(ft.Height, tb.ActualHeight), clip.Bounds.Height);
            }
            return null;
        }

        /// <summary>
        /// Only the nearest ScrollViewer ancestor decides, and an outer one is never reached. Any
        /// horizontal bar setting but Disabled (Auto, Visible or Hidden) counts as scrolling.
        /// </summary>
        private static bool InsideHorizontalScroll(DependencyObject o)
        {
            for (var p = VisualTreeHelper.GetParent(o); p != null; p = VisualTreeHelper.GetParent(p))
                if (p is ScrollViewer sv) return sv.HorizontalScrollBarVisibility != ScrollBarVisibility.Disabled;
            return false;
        }

        /// <summary>Which key a piece of text came from: a marker on the block or one of its nearest ancestors whose text matches, else any used key whose text matches, else "".</summary>
        public static string KeyOf(TextBlock tb)
        {
            var depth = 0;
            // Looks at the block and up to seven ancestors, so a marker set on a containing
            // element is still found.
            for (DependencyObject p = tb; p != null && depth < 8; depth++, p = VisualTreeHelper.GetParent(p))
            {
                var raw = LocKey.GetKeys(p);
                if (string.IsNullOrEmpty(raw)) continue;
                foreach (var part in raw.Split(';'))
                {
                    var cut = part.IndexOf('=');
                    // A marked key counts only when its current text equals the block's text
                    // exactly, so text composed from placeholders never matches here or in the
                    // fallback.
                    if (cut > 0 && part.Substring(0, cut) != "ToolTip" && Loc.T(part.Substring(cut + 1)) == tb.Text)
                        return part.Substring(cut + 1);
                }
            }
            // Fallback: the first used key with exactly this text. The order of UsedKeys decides
            // between keys that share a text.
            foreach (var key in Loc.UsedKeys)
                if (Loc.T(key) == tb.Text) return key;
            return "";
        }

        /// <summary>
        /// Matches composite-format items such as {0}, {1,5} or {2:N0}, used above both to detect
        /// placeholders and to split the fixed text around them.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Placeholder = new System.Text.RegularExpressions.Regex(@"\{\d+(?:[,:][^}]*)?\}", System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
