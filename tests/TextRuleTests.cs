using System.IO;
using Xunit;

namespace GK2MoveBuilding.Tests
{
    [Collection("host")]
    public sealed class TextRuleTests
    {
        private readonly HostFixture _f;
        public TextRuleTests(HostFixture f) { _f = f; }

        // Ui.PickText: the Localization file's text (by key, or by the English text) wins; then
        // the table's text for the language; English for a language the table doesn't know,
        // an empty entry, or a table shorter than the language's place. ExtLoc reads each
        // language's file once per run, so the codes here are ones no other test uses.
        [Fact]
        public void PickTextPrefersFileThenTableThenEnglish()
        {
            string dir = ExtLoc.Folder();
            bool madeDir = !Directory.Exists(dir);
            string file = Path.Combine(dir, "xx.json");
            string lang = ExtLoc.Override;
            var table = new[] { "Hello", "Привет", "" };
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(file, "{ \"Rule.hello\": \"From the file\", \"Only English\": \"By the English text\" }");

                ExtLoc.Override = "xx";
                Assert.Equal("From the file", Ui.PickText(table, "Rule.hello"));
                Assert.Equal("By the English text", Ui.PickText(new[] { "Only English", "Только" }, "Rule.other"));

                ExtLoc.Override = "ruzz";
                Assert.Equal("Привет", Ui.PickText(table, "Rule.hello"));
                ExtLoc.Override = "qq";
                Assert.Equal("Hello", Ui.PickText(table, "Rule.hello"));
                ExtLoc.Override = "dezz";
                Assert.Equal("Hello", Ui.PickText(table, "Rule.hello"));
                ExtLoc.Override = "kozz";
                Assert.Equal("Hello", Ui.PickText(table, "Rule.hello"));
            }
            finally
            {
                ExtLoc.Override = lang;
                File.Delete(file);
                if (madeDir && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
            }
        }
    }
}
