/*
 * These tests run maple() and the Maple region against the interpreter folder under stubs/maple
 * and compare the text form of each answer. Every test goes through a Worksheet, which sets MAPLE,
 * keeps the definitions and turns results back into strings. Between them the tests cover several
 * things: symbolic results, sequences and matrices, substitution of worksheet definitions, the
 * include file, errors returned as strings, script paths with spaces, and the region's ans. xUnit
 * builds a new instance for each test, so definitions made with Define never carry into the next
 * test.
 */
using System.IO;
using System.Reflection;
using SMath.Manager;
using Xunit;

namespace MaplePlugin.Tests
{
    /// <summary>maple() and the Maple region through the interpreter's stand-in in stubs/maple.</summary>
    public class MapleTests
    {
        private readonly Worksheet _sheet = new Worksheet(Worksheet.MapleStandIn);

        [Fact]
        public void MapleDifferentiates()
        {
            Assert.Equal("2*x", _sheet.Maple("diff(x^2,x)"));
        }

        [Fact]
        public void QuotedArgumentGoesVerbatim()
        {
            Assert.Equal("1/3", _sheet.Maple("\"int(x^2,x=0..1)\""));
        }

        [Fact]
        public void SequencesAndArraysComeBackAsMatrices()
        {
            // The solver can return the roots in either order, so both are accepted. In
            // mat(2,-2,2,1) the last two numbers are the row and column counts, giving a 2x1
            // column.
            Assert.Contains(_sheet.Maple("solve(x^2-4,x)"), new[] { "mat(2,-2,2,1)", "mat(-2,2,2,1)" });
            // A matrix sent in comes back in the same mat form: four elements, 2 rows, 2 columns.
            Assert.Equal("mat(1,2,3,4,2,2)", _sheet.Maple("mat(1,2,3,4,2,2)"));
        }

        [Fact]
        public void WorksheetDefinitionsAreSubstitutedAndNamesKept()
        {
            _sheet.Define("a", "3");
            // The worksheet value 3 replaces a before the script runs, so the answer is 3*x rather
            // than a*x.
            Assert.Equal("3*x", _sheet.Maple("a*x"));
            // Greek letters and a dotted index must come back unchanged.
            Assert.Equal("α*x.1", _sheet.Maple("α*x.1"));
        }

        [Fact]
        public void IncludeFileIsWrittenBeforeTheScript()
        {
            // Because b := 5 comes from the include file, b*x evaluates to 5*x.
            File.WriteAllText(Plugin.WithIncFile, "b := 5:");
            try
            {
                Assert.Equal("5*x", _sheet.Maple("b*x"));
            }
            finally
            {
                // Deleting the file in finally keeps b from leaking into later runs, even if the
                // assertion fails.
                File.Delete(Plugin.WithIncFile);
            }
        }

        [Fact]
        public void MaplesErrorsComeBackAsStrings()
        {
            // A Maple error comes back as a quoted string, not as a failed evaluation.
            Assert.StartsWith("\"Error, ", _sheet.Maple("1/0"));
            // A quoted argument with a syntax error yields the parser's message, which starts with
            // "on line".
            Assert.StartsWith("\"on line ", _sheet.Maple("\"x+*\""));
        }

        [Fact]
        public void ScriptPathsWithSpacesReachTheInterpreter()
        {
            // The temp folder is fixed for the process, so the region's and the function's runs are called with a script in a folder whose name has a space.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Maple plug-in")).FullName;
            string inFile = Path.Combine(dir, "in.tmp"), outFile = Path.Combine(dir, "out.tmp");
            // The region and the function each have a non-public instance ExecuteTask(interpreter,
            // script), and it is called through reflection for both.
            foreach (object caller in new object[] { new Maple(new SessionProfile()), new Functions.maple(1) })
            {
                File.WriteAllText(inFile, string.Format("writeto(\"{0}\"):\n6*7;\nquit:\n", outFile));
                // The output is emptied before each run, so the second caller cannot pass on the
                // first caller's 42.
                File.WriteAllText(outFile, string.Empty);
                caller.GetType().GetMethod("ExecuteTask", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(caller, new object[] { Plugin.MapleInterpreter, inFile });
                Assert.Equal("42", File.ReadAllText(outFile).Trim());
            }
        }

        [Fact]
        public void RegionDefinesAnsFromItsScript()
        {
            _sheet.Define("f", "x^3");
            // `::f` pulls the worksheet's f = x^3 into the script, so diff gives 3*x^2.
            Assert.Equal("3*x^2", _sheet.Ans("ans := diff(`::f`, x);"));
            Assert.Equal("2", _sheet.Ans("ans := 2`::g`;"));
            // A script that never assigns ans leaves the quoted string "empty" in ans.
            Assert.Equal("\"empty\"", _sheet.Ans("quit;"));
        }
    }
}
