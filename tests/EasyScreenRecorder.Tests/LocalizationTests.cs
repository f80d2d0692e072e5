using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EasyScreenRecorder.Loc;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    /// <summary>
    /// Shares the "Global" collection with the other classes that change process-wide state, so
    /// xUnit never runs them at the same time. Here that state is the language manager's current
    /// culture.
    /// </summary>
    [Collection("Global")]
    public class LocalizationTests
    {
        [Fact]
        public void LookupGivesTheTextAndAMissingKeyItself()
        {
            Assert.Equal("OK", Tr.Get(nameof(Tr.Ok)));
            // A key with no text comes back as the key itself, so a missing entry shows its name
            // instead of failing.
            Assert.Equal("NoSuchKey", LanguageManager.Instance["NoSuchKey"]);
            Assert.Equal("Page 2 of 5", Tr.Format("txtPageStatus", 2, 5));
            // Strings members are texts: as a key of Tr.Format and as a format of string.Format.
            Assert.Equal("Device not found: Mic", Tr.Format(Strings.Status_NoDeviceWithName, "Mic"));
            Assert.Equal("30 fps", string.Format(Strings.Status_Framerate, 30));
        }

        [Fact]
        public void CultureSwitchRaisesLanguageChangedAndRefreshesTheIndexer()
        {
            var manager = LanguageManager.Instance;
            var english = manager.CurrentCulture;
            var changed = new List<CultureInfo>();
            var properties = new List<string>();
            Action<CultureInfo> onChanged = C => changed.Add(C);
            manager.LanguageChanged += onChanged;
            manager.PropertyChanged += (S, E) => properties.Add(E.PropertyName);
            try
            {
                Assert.Contains(manager.AvailableCultures, C => C.Name == "en");
                // Switching raises LanguageChanged once, and PropertyChanged with "Item[]", the
                // name WPF bindings to an indexer listen for.
                manager.CurrentCulture = CultureInfo.GetCultureInfo("de");
                Assert.Equal("de", Assert.Single(changed).Name);
                Assert.Contains("Item[]", properties);
                // No German table ships: the English texts stand in.
                Assert.Equal("Yes", Tr.Get(nameof(Tr.Yes)));
            }
            finally
            {
                // English is put back even when an assertion fails, so later tests still see the
                // English texts.
                manager.CurrentCulture = english;
                manager.LanguageChanged -= onChanged;
            }
        }

        [Fact]
        public void EveryKeyTheCodeUsesHasAnEnglishText()
        {
            var table = new HashSet<string>();
            // Entries are lines with an '=' that don't start with '#'. The key is the trimmed text
            // before the first '='.
            using (var reader = new StreamReader(typeof(LanguageManager).Assembly.GetManifestResourceStream("Loc.en.txt")))
                foreach (var line in reader.ReadToEnd().Split('\n').Where(L => L.Contains('=') && !L.StartsWith("#")))
                    table.Add(line.Substring(0, line.IndexOf('=')).Trim());

            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "EasyScreenRecorder.sln")))
                root = Path.GetDirectoryName(root);
            // Keys reached through values the code builds: theme names, delays, a method name.
            var keys = new List<string> { "ThemeDefault", "ThemeClaude", "Delay3s", "Delay5s", "Delay10s", "ShowUnavailable" };
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root, "EasyScreenRecorder", "src"), "*.*", SearchOption.AllDirectories)
                .Where(F => (F.EndsWith(".cs") || F.EndsWith(".xaml")) && !F.EndsWith("ProtectedStrings.cs") && !F.Contains(Path.DirectorySeparatorChar + "Loc" + Path.DirectorySeparatorChar)))
            {
                var code = File.ReadAllText(file);
                // The string literals of the first argument of Tr.Get/Tr.Format/Instance[...]/T(...), outside comments.
                foreach (Match m in Regex.Matches(code, @"Tr\.(?:Get|Format)\(|Instance\[|=> T\("))
                {
                    // start is just past the match, and line is where the match's line begins. A
                    // "//" earlier on that line means the call sits in a line comment, so it is
                    // skipped.
                    int start = m.Index + m.Length, i = start, depth = 0, line = code.LastIndexOf('\n', m.Index) + 1;
                    if (code.Substring(line, m.Index - line).Contains("//"))
                        continue;
                    // Stops at the first comma at bracket depth 0, or when the call's own ')' or
                    // ']' takes the depth below 0, so only the first argument is read. For
                    // Tr.Format("a", f(x, y)) it stops at the comma after "a".
                    for (; depth >= 0 && !(depth == 0 && code[i] == ','); i++)
                        depth += "([".IndexOf(code[i]) >= 0 ? 1 : ")]".IndexOf(code[i]) >= 0 ? -1 : 0;
                    // The (?<!\$) skips interpolated strings, whose text is no fixed key. Only
                    // literals made of word characters count.
                    keys.AddRange(Regex.Matches(code.Substring(start, i - start), @"(?<!\$)""(\w+)""").Select(K => K.Groups[1].Value));
                }
                // nameof(Tr.X), {x:Static local:Tr.X}, {local:Tr X}, Strings.X, the settings sections, the ConvertWindow and guide keys.
                keys.AddRange(Regex.Matches(code, @"nameof\(Tr\.(\w+)\)|:Tr\.(\w+)\}|\{local:Tr (\w+)|\bStrings\.(\w+)|(?:Title|Desc)Key = ""(\w+)""|new NavItem\(""\w+"", ""(\w+)""|Tag=""(\w+)"" Click=""ResetSection_Click""")
                    .Select(K => K.Groups.Cast<Group>().Skip(1).First(G => G.Success).Value));
            }

            // Comparing with an empty array makes the failure message list every missing key.
            Assert.Equal(new string[0], keys.Distinct().Where(K => !table.Contains(K)).ToArray());
            // The lower bound fails a scan that quietly finds almost nothing, for example after a
            // path or pattern stops matching.
            Assert.True(keys.Distinct().Count() > 180);
            // A Strings text looked up again is unchanged, so Tr.Get(Strings.X) shows it.
            foreach (var property in typeof(Strings).GetProperties())
                Assert.Equal((string)property.GetValue(null), LanguageManager.Instance[(string)property.GetValue(null)]);
        }
    }
}
