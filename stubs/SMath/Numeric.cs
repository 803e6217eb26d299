// Stand-in for the host program's numbers: only the text of a value, which the plug-in hands back as terms.
using SMath.Math.Symbolic;

namespace SMath.Math.Numeric
{
    public class TNumber { }

    public class TDouble : TNumber
    {
        private readonly string _text;

        public TDouble(string text) { _text = text; }

        /// <summary>A double-quoted string is one text term; other text is parsed.</summary>
        public Term[] ToTerms()
        {
            return _text.Length > 1 && _text.StartsWith("\"") && _text.EndsWith("\"")
                ? new[] { new Term(_text, TermType.Text, 0) }
                : _text.ToMItem().ToTerms();
        }
    }
}
