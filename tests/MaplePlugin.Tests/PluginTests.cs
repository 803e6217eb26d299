/*
 * These tests check two things: the single function entry the plug-in lists for a session
 * language, and what the function and the region both return when MAPLE points at a folder with no
 * interpreter.
 */
using System.IO;
using SMath.Manager;
using Xunit;

namespace MaplePlugin.Tests
{
    public class PluginTests
    {
        [Theory]
        [InlineData("ENG", "evaluate symbolic expression.")]
        [InlineData("RUS", "выполнить символьное преобразование выражения.")]
        [InlineData("XYZ", "evaluate symbolic expression.")]
        public void ListsMapleInTheSessionsLanguage(string language, string description)
        {
            var plugin = new Plugin();
            plugin.Initialize();
            // Exactly one function is listed. Its description follows the session language, and
            // the unknown code XYZ gets the English text.
            TermInfo info = Assert.Single(plugin.GetFunctions(new SessionProfile { Language = language }));
            Assert.Equal("maple", info.Text);
            Assert.Equal(description, info.Description);
        }

        [Fact]
        public void WithoutTheInterpreterFunctionAndRegionAnswerFileNotFound()
        {
            // Nothing is created at this temp path, so the interpreter cannot be found.
            var sheet = new Worksheet(Path.Combine(Path.GetTempPath(), "no-maple-here"));
            string expected = string.Format("\"File not found: {0}\"", Plugin.MapleInterpreter);
            Assert.Equal(expected, sheet.Maple("x"));
            // The region gets the same quoted message, stored as ans.
            Assert.Equal(expected, sheet.Ans("ans := 1;"));
        }
    }
}
