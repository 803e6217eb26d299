// Stand-in for the host program's symbolic library: parses infix text into an entry's terms.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SMath.Math.Symbolic
{
    public static class Converter
    {
        public static MItem ToMItem(this string text) { return new MItem(text); }
    }

    /// <summary>
    /// Parsed text: numbers, names (a letter, then letters, digits, '.', '\'' or '_'), "strings", + - * / ^,
    /// unary minus, one equality (= or ≡), brackets and calls f(a,b). Text it can't parse throws.
    /// </summary>
    public class MItem
    {
        private readonly string _text;
        private readonly List<Term> _terms = new List<Term>();
        private int _pos;

        public MItem(string text)
        {
            _text = text;
            Equality();
            if (Peek() != '\0')
                throw Unexpected();
        }

        public Term[] ToTerms() { return _terms.Select(t => new Term(t)).ToArray(); }

        private char Peek()
        {
            while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos]))
                _pos++;
            return _pos < _text.Length ? _text[_pos] : '\0';
        }

        private bool Take(char c)
        {
            if (Peek() != c)
                return false;
            _pos++;
            return true;
        }

        private Exception Unexpected()
        {
            return new FormatException(_pos < _text.Length
                ? string.Format("Unexpected '{0}' at position {1}", _text[_pos], _pos + 1)
                : "Unexpected end of expression");
        }

        private void Add(string text, TermType type, int argsCount) { _terms.Add(new Term(text, type, argsCount)); }

        private void Equality()
        {
            Sum();
            if (Take('=') || Take('≡'))
            {
                Sum();
                Add("≡", TermType.Operator, 2);
            }
        }

        private void Sum()
        {
            if (Take('-'))
            {
                Product();
                Add("-", TermType.Operator, 1);
            }
            else
                Product();
            for (char c = Peek(); c == '+' || c == '-'; c = Peek())
            {
                _pos++;
                Product();
                Add(c.ToString(), TermType.Operator, 2);
            }
        }

        private void Product()
        {
            Factor();
            for (char c = Peek(); c == '*' || c == '/'; c = Peek())
            {
                _pos++;
                Factor();
                Add(c.ToString(), TermType.Operator, 2);
            }
        }

        private void Factor()
        {
            if (Take('-'))
            {
                Factor();
                Add("-", TermType.Operator, 1);
                return;
            }
            Atom();
            if (Take('^'))
            {
                Factor();
                Add("^", TermType.Operator, 2);
            }
        }

        private void Atom()
        {
            char c = Peek();
            int start = _pos;
            if (Take('('))
            {
                Equality();
                if (!Take(')'))
                    throw Unexpected();
            }
            else if (char.IsDigit(c))
            {
                while (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.'))
                    _pos++;
                Add(_text.Substring(start, _pos - start), TermType.Number, 0);
            }
            else if (c == '"')
            {
                int end = _text.IndexOf('"', _pos + 1);
                if (end < 0)
                    throw Unexpected();
                _pos = end + 1;
                Add(_text.Substring(start, _pos - start), TermType.Text, 0);
            }
            else if (char.IsLetter(c) || c == '_')
            {
                while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || "._'".IndexOf(_text[_pos]) >= 0))
                    _pos++;
                string name = _text.Substring(start, _pos - start);
                if (!Take('('))
                {
                    Add(name, TermType.Text, 0);
                    return;
                }
                int count = 0;
                if (!Take(')'))
                {
                    do
                    {
                        Equality();
                        count++;
                    } while (Take(','));
                    if (!Take(')'))
                        throw Unexpected();
                }
                Add(name, TermType.Function, count);
            }
            else
                throw Unexpected();
        }
    }
}
