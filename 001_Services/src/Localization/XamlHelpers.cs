/*
 * Connects WPF to Loc. One LocSource object serves as the binding source, and the markup
 * extensions and Rtl.Apply bind text, flow direction, font and XmlLanguage to it. When Loc raises
 * LanguageChanged, LocSource raises PropertyChanged for every property, including the indexer, so
 * every binding reads Loc again and open windows switch language in place. TExtension also tags
 * each element with the keys it shows through the LocKey attached property, and LocKey.Collect
 * walks visual and logical trees to list those keys with their current text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Services.Localization;

namespace Services.Localization
{
    /// <summary>
    /// The binding source for XAML: an indexer over <see cref="Loc.T"/> plus
    /// the language's flow direction, font and XmlLanguage. Every property
    /// is re-read when <see cref="Loc.LanguageChanged"/> fires.
    /// </summary>
    public sealed class LocSource : INotifyPropertyChanged
    {
        /// <summary>
        /// The single instance every binding uses, so one LanguageChanged handler refreshes them
        /// all.
        /// </summary>
        public static LocSource Instance { get; } = new LocSource();

        LocSource()
        {
            // Subscribed once for the process lifetime and never removed, which keeps the instance
            // alive alongside Loc.
            Loc.LanguageChanged += Raise;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Bound with a path like "[Dashboard.Title]"; nothing is cached, so each read returns the
        /// current translation.
        /// </summary>
        public string this[string key] { get { return Loc.T(key); } }

        public FlowDirection FlowDirection
        {
            get { return Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight; }
        }

        /// <summary>
        /// Builds a new FontFamily from the language's font list on every read.
        /// </summary>
        public FontFamily FontFamily { get { return new FontFamily(Loc.Language.Fonts); } }

        public XmlLanguage XmlLanguage
        {
            get
            {
                try
                {
                    // The pseudo language uses en-US, as does an empty culture name. A name that
                    // XmlLanguage rejects also falls back to en-US through the catch.
                    return XmlLanguage.GetLanguage(Loc.Language.Pseudo ? "en-US"
                        : Loc.Culture.Name.Length > 0 ? Loc.Culture.Name : "en-US");
                }
                catch (ArgumentException) { return XmlLanguage.GetLanguage("en-US"); }
            }
        }

        public string FontNote { get { return Loc.FontNote; } }
        public string Code { get { return Loc.Language.Code; } }

        void Raise()
        {
            var handler = PropertyChanged;
            if (handler == null) return;
            // "Item[]" is the name WPF listens for to refresh indexer bindings. Handlers run
            // synchronously on whichever thread raised LanguageChanged.
            foreach (var name in new[] { "Item[]", "FlowDirection", "FontFamily", "XmlLanguage", "FontNote", "Code" })
                handler(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// <c>Text="{l:T Dashboard.Title}"</c> - binds to the translation of a key
    /// so the text follows a language switch at runtime. The key is also
    /// recorded on the target with <see cref="LocKey"/>.
    /// </summary>
    [MarkupExtensionReturnType(typeof(object))]
    public sealed class TExtension : MarkupExtension
    {
        [ConstructorArgument("key")]
        public string Key { get; set; } = "";

        public TExtension() { }
        public TExtension(string key) { Key = key; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The service or the target may be absent, in which case no key is recorded and a
            // binding is returned.
            var target = serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            if (target?.TargetObject is DependencyObject owner)
            {
                // Records the property name, or "?" when the target is not a DependencyProperty; a
                // failure to tag is ignored so the text still appears.
                try { LocKey.Add(owner, (target.TargetProperty as DependencyProperty)?.Name ?? "?", Key); }
                catch { }
            }

            // A plain CLR property cannot hold a binding: give it the text as it is now.
            if (target != null && !(target.TargetProperty is DependencyProperty) && !(target.TargetObject is Setter)
                && target.TargetObject != null && target.TargetObject.GetType().FullName != "System.Windows.SharedDp")
                return Loc.T(Key);

            // The path "[key]" reaches the LocSource indexer. OneWay is used because translations
            // are only read. Setters and template targets of type SharedDp also get this binding
            // rather than a snapshot.
            return new Binding("[" + Key + "]") { Source = LocSource.Instance, Mode = BindingMode.OneWay }
                .ProvideValue(serviceProvider);
        }
    }

    /// <summary>
    /// Records which keys an element shows, as "Property=Key;Property=Key",
    /// and collects them over a tree.
    /// </summary>
    public static class LocKey
    {
        /// <summary>
        /// Holds "Property=Key" entries joined by ';'; it is unset (null) until the first Add.
        /// </summary>
        public static readonly DependencyProperty KeysProperty =
            DependencyProperty.RegisterAttached("Keys", typeof(string), typeof(LocKey), new PropertyMetadata(null));

        public static string GetKeys(DependencyObject d)               { return (string)d.GetValue(KeysProperty); }
        public static void SetKeys(DependencyObject d, string value)   { d.SetValue(KeysProperty, value); }

        public static void Add(DependencyObject d, string property, string key)
        {
            string keys = GetKeys(d);
            string entry = property + "=" + key;
            // Wrapping both sides in ';' matches whole entries only, so "Text=A.B" is not taken as
            // already present when "Text=A.BC" is.
            if (keys != null && (";" + keys + ";").Contains(";" + entry + ";")) return;
            SetKeys(d, string.IsNullOrEmpty(keys) ? entry : keys + ";" + entry);
        }

        /// <summary>Every (key, property, current text) under <paramref name="root"/>.</summary>
        public static List<Tuple<string, string, string>> Collect(DependencyObject root)
        {
            // Seen guards against visiting an element twice across the visual and logical trees.
            var state = new CollectState
            {
                List = new List<Tuple<string, string, string>>(),
                Seen = new HashSet<DependencyObject>()
            };
            Walk(root, ref state);
            return state.List;
        }

        /// <summary>
        /// Passed by ref through the recursion; both fields are references, so every level adds to
        /// the same list and set.
        /// </summary>
        struct CollectState
        {
            public HashSet<DependencyObject> Seen;
            public List<Tuple<string, string, string>> List;
        }

        static void Walk(DependencyObject o, ref CollectState state)
        {
            // A null node or one already seen ends the branch, which also stops any cycle between
            // the two trees.
            if (o == null || !state.Seen.Add(o)) return;

            string keys = GetKeys(o);
            if (!string.IsNullOrEmpty(keys))
            {
                foreach (var entry in keys.Split(';'))
                {
                    // eq > 0 skips empty entries and entries with no property name; the key is
                    // everything after the first '='.
                    int eq = entry.IndexOf('=');
                    if (eq > 0)
                    {
                        string key = entry.Substring(eq + 1);
                        // Each tuple is (key, property, current text). The text comes through
                        // Loc.T, so collecting also counts the keys as used when tracking is on.
                        state.List.Add(Tuple.Create(key, entry.Substring(0, eq), Loc.T(key)));
                    }
                }
            }

            // VisualTreeHelper accepts only Visual or Visual3D; the logical walk below also
            // reaches content that is not yet in the visual tree.
            if (o is Visual || o is Visual3D)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
                    Walk(VisualTreeHelper.GetChild(o, i), ref state);
            }

            foreach (object child in LogicalTreeHelper.GetChildren(o))
            {
                // Logical children can be plain objects such as strings, which are skipped.
                if (child is DependencyObject d) Walk(d, ref state);
            }
        }
    }

    /// <summary>
    /// <c>FlowDirection="{l:Layout}"</c> - binds to one of the layout
    /// properties of <see cref="LocSource"/>, FlowDirection by default.
    /// </summary>
    [MarkupExtensionReturnType(typeof(object))]
    public sealed class LayoutExtension : MarkupExtension
    {
        [ConstructorArgument("property")]
        public string Property { get; set; } = "FlowDirection";

        public LayoutExtension() { }
        public LayoutExtension(string property) { Property = property; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The path names a LocSource property, for example "FontFamily" or "XmlLanguage".
            return new Binding(Property) { Source = LocSource.Instance, Mode = BindingMode.OneWay }
                .ProvideValue(serviceProvider);
        }
    }

    /// <summary>
    /// Right-to-left support. Attach <see cref="Rtl.KeepLtrProperty"/> to a
    /// control that must stay left-to-right - a path, a colour field, an IP
    /// address - rather than hard-coding the choice per window.
    /// </summary>
    public static class Rtl
    {
        public static readonly DependencyProperty KeepLtrProperty =
            DependencyProperty.RegisterAttached("KeepLtr", typeof(bool), typeof(Rtl),
                new PropertyMetadata(false, (d, e) =>
                {
                    // Only a true value acts, forcing the element left-to-right whatever it would
                    // inherit.
                    if (d is FrameworkElement fe && (bool)e.NewValue)
                        fe.FlowDirection = FlowDirection.LeftToRight;
                }));

        public static bool GetKeepLtr(DependencyObject d)             { return (bool)d.GetValue(KeepLtrProperty); }
        public static void SetKeepLtr(DependencyObject d, bool value) { d.SetValue(KeepLtrProperty, value); }

        /// <summary>
        /// Binds a root element's flow direction, font and language to the
        /// current language, for a root that is not tagged in XAML.
        /// </summary>
        public static void Apply(FrameworkElement root)
        {
            // A null root is ignored.
            if (root == null) return;
            // Bound on the root so that flow direction, font and language inherit down to every
            // child that does not set its own.
            root.SetBinding(FrameworkElement.FlowDirectionProperty,
                new Binding("FlowDirection") { Source = LocSource.Instance });
            root.SetBinding(TextElement.FontFamilyProperty,
                new Binding("FontFamily") { Source = LocSource.Instance });
            root.SetBinding(FrameworkElement.LanguageProperty,
                            new Binding("XmlLanguage") { Source = LocSource.Instance });
        }

        /// <summary>
        /// Owner-less message boxes in an RTL culture render their buttons in
        /// the wrong order. Prefer an owned window; this covers the few call
        /// sites with no owner and keeps the native chrome.
        /// </summary>
        public static MessageBoxOptions MessageBoxOptions =>
            Loc.IsRtl ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : MessageBoxOptions.None;
    }
}
