/*
 * Exercises the localization layer against a throwaway strings folder in the temp directory. It
 * covers English lookups, a German resx that is written and chosen, plural categories, installing
 * a language pack from a JSON feed, and the translation QA and review tools. Loc holds static
 * state (LangFolder, FontCheck, the active language) and saves the chosen language in the
 * registry. So the constructor preserves that registry key, and Dispose clears the folder,
 * restores the font check, switches back to English and restores the registry before deleting the
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Services.Localization;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>The translation engine, packs and QA tooling on a temp strings folder.</summary>
    [Collection("registry")]
    public class LocalizationTests : IDisposable
    {
        private readonly TestRegistry _registry = new TestRegistry();
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fennolin-loc-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The original font check is captured here so Dispose can put it back after a test
        /// replaces it.
        /// </summary>
        private readonly Func<LanguageInfo, bool> _fontCheck = Loc.FontCheck;

        public LocalizationTests()
        {
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\DraleRel");
            Directory.CreateDirectory(Path.Combine(_dir, "de"));
        }

        public void Dispose()
        {
            Loc.LangFolder = null;
            Loc.FontCheck = _fontCheck;
            Loc.Apply("en");
            _registry.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Writes a minimal resx-shaped XML file from alternating key and value arguments, so
        /// ("A","x","B","y") gives two data elements; the arguments must come in pairs.
        /// </summary>
        private void Resx(string path, params string[] keysAndValues)
        {
            var root = new System.Xml.Linq.XElement("root");
            for (int i = 0; i < keysAndValues.Length; i += 2)
                root.Add(new System.Xml.Linq.XElement("data", new System.Xml.Linq.XAttribute("name", keysAndValues[i]),
                    new System.Xml.Linq.XElement("value", keysAndValues[i + 1])));
            root.Save(Path.Combine(_dir, path));
        }

        [Fact]
        public void EnglishTextAndAChosenLanguageWithItsPluralsAndFormats()
        {
            Loc.Init(new RegistryLanguageSetting());
            Assert.Equal("Good", Loc.T("Engine.Health.Pill.Good"));
            Assert.Equal("Removed traces of Foo", Loc.F("Engine.Rescue.FootprintRemoved", "Foo"));
            // P formats both numbers into the text and picks the form by the first: 1 gives
            // "copy", 3 gives "copies".
            Assert.Equal("1 extra copy running (2 in all)", Loc.P("Engine.BgApps.Leftovers", 1, 2));
            Assert.Equal("3 extra copies running (4 in all)", Loc.P("Engine.BgApps.Leftovers", 3, 4));

            Resx(@"de/Strings.Main.de.resx", "Engine.Health.Pill.Good", "Gut",
                "Engine.BgApps.Leftovers.one", "{0} weitere Kopie", "Engine.BgApps.Leftovers.other", "{0} weitere Kopien");
            Loc.LangFolder = _dir;
            // The font check is forced to pass, so the fonts on the test machine cannot stand in
            // the way of choosing German.
            Loc.FontCheck = l => true;
            Loc.Choose("de");
            // Choose saves the choice through the registry setting, which the later Init reads
            // back.
            Assert.Equal("de", new RegistryLanguageSetting().Get());
            Assert.Equal("Gut", Loc.T("Engine.Health.Pill.Good"));
            Assert.Equal("Removed traces of Foo", Loc.F("Engine.Rescue.FootprintRemoved", "Foo"));   // not translated: English
            // The German file gives only the "one" and "other" forms; 5 falls into "other" and is
            // formatted into it.
            Assert.Equal("5 weitere Kopien", Loc.P("Engine.BgApps.Leftovers", 5));
            // Numbers use the chosen language's group separator, a dot for German.
            Assert.Equal("1.234.567", Loc.N(1234567));

            Loc.Init(new RegistryLanguageSetting());                       // the saved choice is used at the next start
            Assert.Equal("Gut", Loc.T("Engine.Health.Pill.Good"));

            // "one1" and "eastslavic" are rule-set names passed as they stand. For the latter, 3
            // is few and 5 is many, while 21 returns to one, so the category follows the final
            // digits rather than the size of the number.
            Assert.Equal("one", PluralRules.Category("one1", 1));
            Assert.Equal("few", PluralRules.Category("eastslavic", 3));
            Assert.Equal("many", PluralRules.Category("eastslavic", 5));
            Assert.Equal("one", PluralRules.Category("eastslavic", 21));
        }

        [Fact]
        public void ALanguagePackIsInstalledOnlyWithEntriesThatPassAndOnlyWhenNewer()
        {
            // Of the four entries only the first is accepted: the unknown key, the non-string
            // value and the remaining entry are dropped, which gives Accepted 1 and Dropped 3.
            var feed = JObject.Parse(@"{ 'de-DE': { 'version': 2, 'entries': {
                'Engine.Health.Pill.Good': 'Gut',
                'No.Such.Key': 'x',
                'Engine.Rescue.FootprintRemoved': 'Spuren entfernt',
                'Engine.Health.Pill.Good.extra': 5 } } }");
            var packs = Path.Combine(_dir, "packs");

            var result = LanguagePacks.Apply(feed, packs).Single();
            Assert.Equal("written", result.Status);
            Assert.Equal(1, result.Accepted);
            Assert.Equal(3, result.Dropped);
            Assert.Contains(result.Problems, p => p.StartsWith("No.Such.Key: key not in English"));
            // The region-qualified feed key "de-DE" is stored under the plain "de" folder and file
            // name, and its version is recorded there.
            Assert.True(File.Exists(Path.Combine(packs, "de", "Strings.Pack.de.resx")));
            Assert.Equal(2, LanguagePacks.StoredVersion(packs, "de"));

            // Applying the same version again reports "unchanged", and a feed key that matches no
            // known language is reported as "ignored".
            Assert.Equal("unchanged", LanguagePacks.Apply(feed, packs).Single().Status);
            Assert.Equal("ignored", LanguagePacks.Apply(JObject.Parse("{ 'xx-YY': { 'version': 3 } }"), packs).Single().Status);
        }

        [Fact]
        public void TranslationQaWritesItsReportAndTheReviewExportsAndSummarises()
        {
            Resx("Strings.Main.resx", "App.Hello", "Hello {0}", "App.Bye", "Goodbye");
            Resx(@"de/Strings.Main.de.resx", "App.Hello", "Hallo", "App.Bye", "Auf Wiedersehen");
            var report = Path.Combine(_dir, "qa.md");

            // Run returns the report lines, beginning with the language code and ending with the
            // error count.
            var lines = TranslationQa.Run(_dir, "de", report);
            Assert.True(File.Exists(report));
            Assert.StartsWith("de", lines[0]);
            Assert.NotEqual("errors=0", lines.Last());                        // "Hallo" lost its {0}

            var review = Path.Combine(_dir, "review");
            var de = Languages.Find("de");
            // Export returns a pair of counts, 2 and 2 for the two keys here, and Summarize then
            // finds both still to review.
            Assert.Equal(Tuple.Create(2, 2), TranslationReview.Export(_dir, de, review));
            Assert.True(File.Exists(TranslationReview.FileFor(review, "de")));
            Assert.Equal(2, TranslationReview.Summarize(_dir, de, review).ToReview);
        }
    }
}
