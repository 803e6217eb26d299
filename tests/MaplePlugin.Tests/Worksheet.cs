/*
 * One Plugin and one Store are wrapped so tests can work in strings: define values, call
 * maple(expr), type a script into a new region, or evaluate a region and read ans. The constructor
 * sets the MAPLE environment variable for the whole process before calling Initialize. Every call
 * uses the same Store, passed by reference, so definitions persist between calls.
 */
using System;
using System.IO;
using MaplePlugin;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Symbolic;
using Xunit;

namespace MaplePlugin.Tests
{
    /// <summary>Drives the plug-in as the host does: maple(expr) and Maple regions on one worksheet store.</summary>
    public class Worksheet
    {
        /// <summary>
        /// The path goes up five folders from the test output folder and then into stubs/maple.
        /// </summary>
        public static readonly string MapleStandIn = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "maple"));

        private readonly Plugin _plugin = new Plugin();
        private Store _store = new Store(new SessionProfile());

        public Worksheet(string mapleDir)
        {
            Environment.SetEnvironmentVariable("MAPLE", mapleDir);
            _plugin.Initialize();
        }

        public void Define(string name, string value)
        {
            // The value text is parsed into terms, and the definition is stored under the given
            // name.
            _store.AddDefinition(name, Entry.Create(value.ToMItem().ToTerms()));
        }

        public string Maple(string expr)
        {
            Term[] result = null;
            // ExpressionEvaluation must claim the one-argument maple term; it fills result through
            // ref.
            Assert.True(_plugin.ExpressionEvaluation(new Term("maple", TermType.Function, 1), new[] { expr.ToMItem().ToTerms() }, ref _store, ref result));
            return Entry.Create(result).ToString();
        }

        public RegionEvaluable Region(string script)
        {
            var region = (RegionEvaluable)_plugin.CreateRegion(_store.SessionProfile);
            foreach (char c in script)
                region.OnKeyPress(new KeyPressEventOptions(c == '\n' ? '\r' : c));
            return region;
        }

        public string Ans(string script)
        {
            // Removing ans first stops a value from an earlier call being read back as this
            // region's result.
            _store.Remove("ans");
            Region(script).OnEvaluation(_store);
            return _store["ans"].ToString();
        }
    }
}
