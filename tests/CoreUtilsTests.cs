/*
 * Tests the core file and text helpers, and provides MessageBoxes.Closed, which the other test
 * classes use to run an action while a timer closes every open form and records what each one
 * said. IoUtilsTests gets a fresh random folder in the system temp directory for each test,
 * because xUnit makes a new instance per test, and Dispose deletes that folder with everything in
 * it. P builds paths inside the folder. TextUtilsTests works only on strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Brilevan.VSIP.Core;
using Xunit;

// The message boxes and the static settings of the MVC part are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brilevan.Tests
{
    public static class MessageBoxes
    {
        /// <summary>Runs the action, closing each message box it shows; returns their texts.</summary>
        public static List<string> Closed(Action action)
        {
            var texts = new List<string>();
            // A WinForms timer ticks on the UI message loop, so it still fires while a modal
            // message box runs its own loop inside the action.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                // The forms are copied to a list first because closing a form changes
                // Application.OpenForms during the loop. Every open form is closed, not only
                // message boxes.
                foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Mono's message box keeps its text in this field.
                    texts.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Stop(); }
            return texts;
        }
    }

    public class IoUtilsTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string P(params string[] parts)
        {
            // Puts the test folder first, so P("a", "b") gives _dir/a/b.
            return Path.Combine(new[] { _dir }.Concat(parts).ToArray());
        }

        [Fact]
        public void GetLogicalPath_GivesTheApplicationRelativeUrl()
        {
            Assert.Equal("~/Views/Home/Index.aspx", IoUtils.GetLogicalPath(_dir, P("Views", "Home", "Index.aspx")));
        }

        [Fact]
        public void GetRelativePath_FromThePageToAFileBesideAboveAndBelow()
        {
            var page = P("Views", "Home", "Index.aspx");
            Assert.Equal("Index.js", IoUtils.GetRelativePath(page, P("Views", "Home", "Index.js")));
            // The page sits two folders down, in Views/Home, so reaching Scripts takes two "..".
            Assert.Equal("../../Scripts/VsDoc/Views.js", IoUtils.GetRelativePath(page, P("Scripts", "VsDoc", "Views.js")));
            Assert.Equal("Parts/Menu.ascx", IoUtils.GetRelativePath(page, P("Views", "Home", "Parts", "Menu.ascx")));
        }

        [Fact]
        public void CreateDirectory_MakesTheMissingParents()
        {
            IoUtils.CreateDirectory(P("a", "b", "c"));
            Assert.True(Directory.Exists(P("a", "b", "c")));
        }

        [Fact]
        public void WriteFileContent_CreatesTheFileInANewFolder_AndLeavesAnUnchangedFileAlone()
        {
            var file = P("new", "x.txt");
            IoUtils.WriteFileContent(file, "first");
            Assert.Equal("first", File.ReadAllText(file));

            var written = new DateTime(2020, 1, 1);
            // Setting a known write time and then writing the same text shows whether the file was
            // rewritten: the time stays the same only if it was not.
            File.SetLastWriteTime(file, written);
            IoUtils.WriteFileContent(file, "first");
            Assert.Equal(written, File.GetLastWriteTime(file));

            IoUtils.WriteFileContent(file, "second");
            Assert.Equal("second", File.ReadAllText(file));

            // Longer than the writer's buffer, in more bytes than characters, then shorter again.
            var text = string.Concat(Enumerable.Repeat("Élève numéro — café\r\n", 200));
            IoUtils.WriteFileContent(file, text);
            Assert.Equal(text, File.ReadAllText(file));
            IoUtils.WriteFileContent(file, "third");
            Assert.Equal("third", File.ReadAllText(file));
        }

        [Fact]
        public void ReadFileContent_OfAMissingFile_ShowsItsNameAndReturnsNull()
        {
            // Starting with a non-null value proves that the null comes from ReadFileContent and
            // not from the lambda never running.
            string content = "not read";
            var boxes = MessageBoxes.Closed(() => content = IoUtils.ReadFileContent(P("missing.txt")));
            Assert.Null(content);
            // Assert.Single also proves exactly one box was shown.
            Assert.Contains("missing.txt", Assert.Single(boxes));
            Assert.StartsWith("Brilevan: ", boxes[0]);
        }
    }

    public class TextUtilsTests
    {
        [Fact]
        public void GetFirstUnCommentedMatch_SkipsMatchesInLineAndBlockComments()
        {
            var content = "// Import A\n/* Import B */\nImport C";
            var match = TextUtils.GetFirstUnCommentedMatch(Regex.Matches(content, @"Import \w"), content);
            Assert.Equal("Import C", match.Value);
            Assert.Null(TextUtils.GetFirstUnCommentedMatch(Regex.Matches("// Import A", @"Import \w"), "// Import A"));
        }

        [Fact]
        public void GetPreWhiteCharacters_GivesTheLineBreakAndIndentBeforeTheIndex()
        {
            // Index 7 is the 'y'; the run of whitespace before it, from index 1 to 6, is the line
            // break and four spaces.
            Assert.Equal("\r\n    ", TextUtils.GetPreWhiteCharacters("x\r\n    y", 7));
            // A lone space with no line break before the index gives an empty string.
            Assert.Equal("", TextUtils.GetPreWhiteCharacters("x y", 2));
        }
    }
}
