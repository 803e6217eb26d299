// Stand-in for the host program's expression library: terms, entries, the worksheet store and preprocessing.
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;

namespace SMath.Math
{
    public enum TermType { Number, Text, Operator, Function }

    public class Term
    {
        public static readonly Term Empty = new Term(string.Empty, TermType.Text, 0);

        public Term(string text, TermType type, int argsCount)
        {
            Text = text;
            Type = type;
            ArgsCount = argsCount;
        }

        public Term(Term term) : this(term.Text, term.Type, term.ArgsCount) { }

        public string Text { get; set; }
        public TermType Type { get; private set; }
        public int ArgsCount { get; private set; }
    }

    /// <summary>An expression as a list of terms in postfix order: operands first, then their operator or function.</summary>
    public class Entry
    {
        private readonly List<Term> _terms;

        private Entry(IEnumerable<Term> terms) { _terms = terms.ToList(); }

        public Entry(string text) : this(new[] { new Term(text, TermType.Text, 0) }) { }

        public static Entry Create(IEnumerable<Term> terms) { return new Entry(terms); }

        public List<Term> ToTermsList() { return _terms.Select(t => new Term(t)).ToList(); }

        private Term Root { get { return _terms[_terms.Count - 1]; } }
        public TermType Type { get { return Root.Type; } }
        public int ArgsCount { get { return Root.ArgsCount; } }
        public string Text { get { return Root.Text; } }

        private static int Precedence(Term term)
        {
            if (term.Type != TermType.Operator)
                return 9;
            switch (term.Text)
            {
                case "≡": return 1;
                case "*": case "/": return 3;
                case "^": return 4;
                default: return 2;
            }
        }

        /// <summary>The infix text, with brackets only where the order of operations needs them.</summary>
        public override string ToString()
        {
            var stack = new Stack<KeyValuePair<string, int>>();
            foreach (Term term in _terms)
            {
                var args = new KeyValuePair<string, int>[term.ArgsCount];
                for (int i = args.Length - 1; i >= 0; i--)
                    args[i] = stack.Pop();
                int p = Precedence(term);
                string text;
                if (term.Type == TermType.Function)
                    text = string.Format("{0}({1})", term.Text, string.Join(GlobalProfile.ArgumentsSeparatorStandard.ToString(), args.Select(a => a.Key)));
                else if (term.Type != TermType.Operator)
                    text = term.Text;
                else if (args.Length == 1)
                    text = "-" + Bracket(args[0], args[0].Value <= p);
                else
                    text = Bracket(args[0], term.Text == "^" ? args[0].Value <= p : args[0].Value < p) + term.Text +
                           Bracket(args[1], term.Text == "^" ? args[1].Value < p : args[1].Value <= p);
                stack.Push(new KeyValuePair<string, int>(text, p));
            }
            return stack.Pop().Key;
        }

        private static string Bracket(KeyValuePair<string, int> operand, bool needed)
        {
            return needed ? "(" + operand.Key + ")" : operand.Key;
        }
    }

    /// <summary>The worksheet's definitions, by name.</summary>
    public class Store : Dictionary<string, Entry>
    {
        public Store(SessionProfile sessionProfile) { SessionProfile = sessionProfile; }

        public SessionProfile SessionProfile { get; private set; }

        public bool IsDefined(Entry name, bool withFunctions) { return ContainsKey(name.Text); }

        public void AddDefinition(string name, Entry value) { this[name] = value; }
    }

    public static class Computation
    {
        /// <summary>Replaces every defined name by its own preprocessed definition; functions stay as they are.</summary>
        public static Entry Preprocessing(Entry entry, Store store)
        {
            return Entry.Create(Substitute(entry.ToTermsList(), store, new HashSet<string>()));
        }

        private static IEnumerable<Term> Substitute(IEnumerable<Term> terms, Store store, HashSet<string> open)
        {
            foreach (Term term in terms)
            {
                Entry definition;
                // A name met again inside its own definition stays as it is.
                if (term.Type == TermType.Text && !open.Contains(term.Text) && store.TryGetValue(term.Text, out definition))
                {
                    open.Add(term.Text);
                    foreach (Term t in Substitute(definition.ToTermsList(), store, open).ToList())
                        yield return t;
                    open.Remove(term.Text);
                }
                else
                    yield return term;
            }
        }
    }
}
