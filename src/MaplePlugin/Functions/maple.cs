/*
 * Sends a symbolic expression to an external interpreter and turns its reply back into host terms.
 * ExpressionEvaluation first checks the interpreter path and prepares two temp files. CreateTask
 * then rewrites the argument and writes a script that sends its converted result to the output
 * file. ExecuteTask runs the interpreter on that script, and ParseOutput turns the written text
 * back into terms. The Greek table is shared by both directions, and the current directory is
 * switched to the interpreter directory for the whole call.
 */
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MaplePlugin.Functions
{
  public class maple : IFunction
  {
    public Term Info { get; private set; }

    /// <summary>
    /// Holds one count, 1, matching the single text argument declared in GetTermInfo.
    /// </summary>
    public static int[] Arguments = new int[] { 1 };

    /// <summary>
    /// Descriptions keyed by language code; GetTermInfo falls back to the ENG entry for any other
    /// code.
    /// </summary>
    private Dictionary<string, string> _description;
    /// <summary>
    /// Maps each Greek letter to its spelled-out name; π maps to Pi. CreateTask replaces letters by
    /// parenthesized names, and ParseOutput maps the names back to letters.
    /// </summary>
    private Dictionary<string, string> _greekSymbols;

    public maple(int childCount)
    {
      _description = new Dictionary<string, string>() 
      { 
        { "ENG", "evaluate symbolic expression." }, 
        { "RUS", "выполнить символьное преобразование выражения." }, 
        { "UKR", "выполнить символьное преобразование выражения." },
        { "BEL", "выполнить символьное преобразование выражения." } 
      };

      _greekSymbols = new Dictionary<string, string>() 
      { 
        { "α", "alpha" }, { "β", "beta"}, { "γ", "gamma"}, { "δ", "delta"}, { "ε", "epsilon"}, { "ζ", "zeta"}, { "η", "eta"}, { "θ", "theta"}, { "ι", "iota"}, { "κ", "kappa"}, { "λ", "lambda"}, { "μ", "mu"}, { "ν", "nu"}, { "ξ", "xi"}, { "ο", "omicron"}, { "π", "Pi"}, { "ρ", "rho"}, { "σ", "sigma"}, { "τ", "tau"}, { "υ", "upsilon"}, { "φ", "phi"}, { "χ", "chi"}, { "ψ", "psi"}, { "ω", "omega"} 
      };

      Info = new Term("maple", TermType.Function, childCount);
    }

    /// <summary>
    /// Writes the script to inFile. A bare quoted text entry is sent verbatim. An entry with no
    /// quoted string literal anywhere is rewritten term by term. Any other entry is sent as its
    /// plain string form.
    /// </summary>
    private void CreateTask(Entry entry, Store context, string inFile, string outFile)
    {
      string s = entry.ToString();

      // Verbatim means a text term with no arguments whose text starts and ends with a double
      // quote.
      bool verbatim = entry.Type == TermType.Text && entry.ArgsCount == 0 && entry.Text.StartsWith("\"") && entry.Text.EndsWith("\"");

      if (verbatim)
      {
        // Trim removes every leading and trailing quote, not just one pair.
        s = s.Trim(new char[] { '\"' });
      }
      else if (!new Regex(@"(?x)                                                             # enable inline comments and ignore white spaces in the regex         
                            ""                                                                # match a double quote
                            (                                                                 # open group 1
                              \\.                                                             #   match a backslash followed by any char (other than line breaks)
                              |                                                               #   OR
                              [^\\\r\n""]                                                     #   any character other than a backslash, line breaks or double quote
                            )                                                                 # close group 1
                            *                                                                 # repeat group 1 zero or more times
                            ""                                                                # match a double quote
                        ").IsMatch(s))
      {
        // Function names are renamed before Computation.Preprocessing so they survive it under
        // smath_ names. The second table maps most of them back. line, sys, int, diff, sum and
        // product stay renamed because the script defines procedures with those names.
        Dictionary<string, string> cmds = new Dictionary<string, string>()
        {
          { "line", "smath_line" },
          { "sys", "smath_sys" },
          { "eval", "smath_eval" },
          { "expand", "smath_expand" },
          { "simplify", "smath_simplify" },
          { "int", "smath_int" },
          { "diff", "smath_diff" },
          { "det", "smath_det" },
          { "abs", "smath_abs" },
          { "sum", "smath_sum" },
          { "product", "smath_product" },
          { "solve", "smath_solve" },
          { "dsolve", "smath_dsolve" },
          { "root", "smath_root" },
          { "roots", "smath_roots" },
          { "limit", "smath_limit" },
          { "rows", "smath_rows" },
          { "cols", "smath_cols" }
        };

        // Only Function terms are renamed; the lambda edits each term's text and the sequence is
        // rebuilt into a new entry.
        entry = Entry.Create(entry.ToTermsList().Select(t =>
        {
          t.Text = ((t.Type == TermType.Function) && cmds.Keys.Contains(t.Text)) ? cmds[t.Text] : t.Text;

          return t;
        }));

        // Preprocessing runs against the caller's context; each resulting term is rebuilt with the
        // Term constructor before its text is edited.
        List<Term> terms = Computation.Preprocessing(entry, context).ToTermsList();
        Term[] newTerms = new Term[terms.Count];

        for (int i = 0; i < terms.Count; i++)
        {
          newTerms[i] = new Term(terms[i]);

          if (newTerms[i].Type == TermType.Function || newTerms[i].Type == TermType.Text)
          {
            // True when any single character of the text is a key in the Greek table.
            bool hasGreekSymbols = _greekSymbols.Keys.Intersect(newTerms[i].Text.ToCharArray().Select(c => c.ToString()).ToList()).Any();

            if (hasGreekSymbols)
            {
              foreach (var item in _greekSymbols)
              {
                // Each letter becomes its name in parentheses, e.g. αx becomes (alpha)x.
                // ParseOutput reverses this by matching the parenthesized name.
                newTerms[i].Text = newTerms[i].Text.Replace(item.Key, string.Format("({0})", item.Value));
              }
            }

            // Matches the session decimal symbol between word characters when the run before it
            // does not begin with a digit. That catches a name such as x1.5 but not a number such
            // as 1.5.
            Regex re = new Regex(string.Format(@"(?<=(?!\d)\w+)\{0}(?=\w+)", context.SessionProfile.DecimalSymbol));

            if (re.IsMatch(newTerms[i].Text))
            {
              // The symbol becomes the standard decimal symbol and the whole name is wrapped in
              // backquotes; ParseOutput undoes both.
              newTerms[i].Text = string.Format("`{0}`", re.Replace(newTerms[i].Text, GlobalProfile.DecimalSymbolStandard.ToString()));
            }
            else if (hasGreekSymbols)
            {
              // Names with Greek letters are backquoted as well, keeping the inserted parentheses
              // inside one name.
              newTerms[i].Text = string.Format("`{0}`", newTerms[i].Text);
            }

            // A prime followed by word characters, e.g. y'x, also forces backquoting.
            re = new Regex(@"'\w+");

            if (re.IsMatch(newTerms[i].Text))
            {
              newTerms[i].Text = string.Format("`{0}`", newTerms[i].Text);
            }
          }
        }

        // Second pass after preprocessing: helpers defined in the script get smath_ names (el,
        // mat, submatrix), and names only needed to pass preprocessing go back to their plain
        // form.
        cmds = new Dictionary<string, string>()
        {
          { "el", "smath_el" },
          { "mat", "smath_mat" },
          { "submatrix", "smath_submatrix" },
          { "smath_det", "det" },
          { "smath_abs", "abs" },
          { "smath_eval", "eval" },
          { "smath_expand", "expand" },
          { "smath_simplify", "simplify" },
          { "smath_solve", "solve" },
          { "smath_dsolve", "dsolve" },
          { "smath_root", "root" },
          { "smath_roots", "roots" },
          { "smath_limit", "limit" },
          { "smath_rows", "rows" },
          { "smath_cols", "cols" }
        };

        entry = Entry.Create(newTerms.Select(t =>
        {
          t.Text = ((t.Type == TermType.Function) && cmds.Keys.Contains(t.Text)) ? cmds[t.Text] : t.Text;

          return t;
        }));

        s = entry.ToString();

        // A backslash, four hex digits and a backslash become the single character with that code.
        s = Regex.Replace(s,
                                  @"\\[\da-fA-F]{4}\\",
                                  s1 => ((char)int.Parse(s1.Value.Trim(new[] { '\\' }), NumberStyles.HexNumber)).ToString(CultureInfo.InvariantCulture));

        s = new Regex(@"\bi\b").Replace(s, "I");
        s = new Regex(@"\be\b").Replace(s, "exp(1)");
        // The ≡ character becomes a plain equals sign, and braces below become parentheses.
        s = new Regex(@"\u2261").Replace(s, "=");

        s = s.Replace('{', '(').Replace('}', ')');
      }

      Plugin.LogInfo("[->] {0}", s);

      // The script runs top to bottom, so the order of these writes is the order of execution.
      using (StreamWriter outfile = File.CreateText(Path.GetFullPath(inFile)))
      {
        outfile.WriteLine("interface(quiet=true);");

        // The include file is written before the helper definitions, so in non-verbatim mode a
        // helper of the same name defined there is replaced.
        if (File.Exists(Plugin.WithIncFile))
        {
          outfile.WriteLine(File.ReadAllText(Plugin.WithIncFile));
        }

        // Helpers for the smath_ names produced above. smath_line and smath_sys ignore their last
        // two arguments. smath_mat treats the last two arguments as row and column counts and
        // groups the preceding elements into rows.
        if (!verbatim)
        {
          outfile.WriteLine("smath_line := proc() local i: for i from 1 to nargs - 2 do args[i]; od: end:");
          outfile.WriteLine("smath_sum := proc() if nargs = 1 then sum( args[1] ); elif nargs = 2 then sum( args[1], args[2] ); elif nargs = 4 then sum( args[1], args[2] = args[3] .. args[4] ); fi: end:");
          outfile.WriteLine("smath_product:= proc() if nargs = 1 then product( args[1] ); elif nargs = 2 then product( args[1], args[2] ); elif nargs = 4 then product( args[1], args[2] = args[3] .. args[4] ); fi: end:");
          outfile.WriteLine("smath_int := proc() if nargs = 2 then int( args[1], args[2] ); elif nargs = 4 then int( args[1], args[2] = args[3] .. args[4] ); fi: end:");
          outfile.WriteLine("smath_diff := proc() if nargs = 2 then diff( args[1], args[2] ); elif nargs = 3 then diff( args[1], args[2] $ args[3] ); fi: end:");
          outfile.WriteLine("smath_sys := proc() { args[i] $ i = 1 .. nargs - 2 }; end:");
          outfile.WriteLine("smath_el := proc() args[1][ args[2] ]; end:");
          outfile.WriteLine("smath_mat := proc() \nlocal i, j, out: \nout := [ args[j] $ j = 1 .. args[ nargs ] ]: \nfor i from 2 to args[ nargs - 1 ] do \nout := out, [ args[j] $ j = ( i - 1 ) * args[ nargs ] + 1 .. ( i - 1 ) * args[ nargs ] + args[ nargs ] ]: \nod: \n convert( [ out ], array ); \nend:");
          outfile.WriteLine("smath_submatrix := proc() submatrix( args[1], args[2] .. args[3], args[4] .. args[5] ); end:");
        }

        int i;

        // The expression is split into 70-character lines ending in a backslash continuation, and
        // the rest ends with a semicolon. For example, 150 characters give two full lines and a
        // 10-character last line. An exact multiple of 70 leaves a last line holding only the
        // semicolon.
        for (i = 0; i < s.Length / 70; i++)
        {
          outfile.WriteLine(s.Substring(i * 70, 70) + "\\");
        }

        outfile.WriteLine(s.Substring(i * 70, s.Length % 70) + ";");

        // The result is stored in ans before output is redirected, so only the converted value
        // below lands in outFile. Backslashes in the path are doubled for the string literal.
        outfile.WriteLine("ans := %:");
        outfile.WriteLine("writeto(\"{0}\"):", outFile.Replace("\\", "\\\\"));
        // An expression sequence becomes mat(...,n,1), and a set becomes a column of its elements'
        // right-hand sides. A series is converted to a polynomial; every branch ends as a symbol.
        outfile.WriteLine("if ( whattype( ans ) = `exprseq` ) then \n    convert( convert( cat( `mat(`, substring( convert( [ans], string ), 2..-2 ), `,`, nops( [ans] ), `,1)` ), string ), symbol );\nelif ( whattype( ans ) = `set` ) then \n    convert( convert( cat(`mat(`,substring(convert(map2(op,2,[ans[i]$i=1..nops(ans)]),string),2..-2),`,`,nops(ans),`,1)`), string ), symbol );\nelif ( whattype( ans ) = `symbol` ) then \n    convert( convert( eval( ans ), string ), symbol ); \nelif ( whattype( ans ) = `series` ) then \n    convert( convert( ans, polynom) , symbol ); \nelif ( whattype( ans ) = `string` ) then \n    convert( ans, symbol ); \nelse \n    convert( convert( ans, string ), symbol ); fi;");
        outfile.WriteLine("quit:");
        outfile.Close();
      }
    }

    /// <summary>
    /// Starts the interpreter on the script without a window and waits for it to exit. Standard
    /// error is read to the end before WaitForExit, and any text read is logged as an error. The
    /// path is quoted except on Mono.
    /// </summary>
    private void ExecuteTask(string appPath, string fileName)
    {
      using (Process p = Process.Start(new ProcessStartInfo()
      {
        FileName = Plugin.IsRunningOnMono ? appPath : string.Format("\"{0}\"", appPath),
        Arguments = string.Format("\"{0}\"", fileName.Replace(@"\\", @"\")),
        WorkingDirectory = Plugin.MapleDir,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = false,
        RedirectStandardInput = false,
        RedirectStandardError = true
      }))
      {
        string err = p.StandardError.ReadToEnd();

        if (err.Length > 0)
        {
          Plugin.LogError(err);
        }

        p.WaitForExit();
      }
    }

    /// <summary>
    /// Syntax errors and errors become a quoted string of at most 80 characters, and empty output
    /// becomes "empty". Any other text is rewritten into host syntax and parsed.
    /// </summary>
    private Term[] ParseOutput(string outString, Store context)
    {
      Term[] terms;

      if (Regex.IsMatch(outString, @"\Aon line \d+, syntax error"))
      {
        // Carriage returns with surrounding whitespace become |, keeping the line structure
        // visible in one string.
        outString = new Regex(@"\s*\r\s*").Replace(outString, "|");

        if (outString.Length > 80)
        {
          outString = outString.Substring(0, 80);
        }

        terms = new TDouble(string.Format("\"{0}\"", outString)).ToTerms();
      }
      else if (Regex.IsMatch(outString, @"\AError\b"))
      {
        // Here line breaks become single spaces instead.
        outString = new Regex(@"\s*\r\s*").Replace(outString, " ");

        if (outString.Length > 80)
        {
          outString = outString.Substring(0, 80);
        }

        terms = new TDouble(string.Format("\"{0}\"", outString)).ToTerms();
      }
      else if (outString == "")
      {
        terms = new TDouble("\"empty\"").ToTerms();
      }
      else
      {
        // A leading warning line is dropped and backslash line continuations are joined.
        outString = new Regex(@"\AWarning.*\n").Replace(outString, "");
        outString = new Regex(@"\\\s*\r\s*").Replace(outString, "");

        // One-dimensional arrays, e.g. array(1..2,[(1)=a,(2)=b]), become mat(a,b,2,1). The search
        // restarts on the new string after each replacement because the text has changed.
        Match m = new Regex(@"array\(\s*\d+\s*\.\.\s*\d+\s*,\s*\[.*\]\s*\)").Match(outString);

        while (m.Success)
        {
          string str = outString.Substring(m.Index, m.Length);
          // nrows is the range's upper bound; the loop reads indices 1 through nrows.
          string nrows = new Regex(@"(?<=\(\s*\d+\s*\.\.\s*)\d+").Match(str).Value;
          string matrix = "mat(";

          for (int i = 1; i <= int.Parse(nrows); i++)
          {
            matrix += new Regex(string.Format(@"(?<=\({0}\)=\s*)(\w|[^=])+(?=((,\(\d+\)=)|(\s*\])))", i)).Match(str).Value;
            matrix += ",";
          }

          str = string.Format("{0}{1},1)", matrix, nrows);

          outString = outString.Remove(m.Index, m.Length).Insert(m.Index, str);
          m = new Regex(@"array\(\s*\d+\s*\.\.\s*\d+\s*,\s*\[.*\]\s*\)").Match(outString);
        }

        // Two-dimensional arrays are flattened row by row, e.g.
        // array(1..2,1..2,[(1,1)=a,(1,2)=b,(2,1)=c,(2,2)=d]) becomes mat(a,b,c,d,2,2).
        m = new Regex(@"array\(\s*\d+\s*\.\.\s*\d+\s*,\s*\d+\s*\.\.\s*\d+\s*,\s*\[.*\]\s*\)").Match(outString);

        while (m.Success)
        {
          string str = outString.Substring(m.Index, m.Length);
          string nrows = new Regex(@"(?<=\(\s*\d+\s*\.\.\s*)\d+").Match(str).Value;
          string ncols = new Regex(@"(?<=,\s*\d+\s*\.\.\s*)\d+").Match(str).Value;
          string matrix = "mat(";

          for (int i = 1; i <= int.Parse(nrows); i++)
          {
            for (int j = 1; j <= int.Parse(ncols); j++)
            {
              matrix += new Regex(string.Format(@"(?<=\({0},\s*{1}\)=\s*)(\w|[^=])+(?=((,\(\d+,\s*\d+\)=)|(\s*\])))", i, j)).Match(str).Value;
              matrix += ",";
            }
          }

          str = string.Format("{0}{1},{2})", matrix, nrows, ncols);

          outString = outString.Remove(m.Index, m.Length).Insert(m.Index, str);
          m = new Regex(@"array\(\s*\d+\s*\.\.\s*\d+\s*,\s*\d+\s*\.\.\s*\d+\s*,\s*\[.*\]\s*\)").Match(outString);
        }

        // Indexing such as v[3] becomes el(v,3). Because el(...) forms are matched too, v[1][2]
        // becomes el(v,1)[2] and then el(el(v,1),2).
        m = new Regex(@"\b(\w+|\bel\(\w+,\d+\))\[\d+\]").Match(outString);

        while (m.Success)
        {
          string str = outString.Substring(m.Index, m.Length);
          string nameVar = new Regex(@"(?<=\b)(\w+|\bel\(\w+,\d+\))(?=\[)").Match(str).Value;
          string element = new Regex(@"(?<=\[)\d+(?=\])").Match(str).Value;

          outString = outString.Remove(m.Index, m.Length).Insert(m.Index, string.Format("el({0},{1})", nameVar, element));
          m = new Regex(@"\b(\w+|\bel\(\w+,\d+\))\[\d+\]").Match(outString);
        }

        // Parenthesized names from CreateTask, e.g. (alpha), turn back into letters before bare
        // names are handled.
        foreach (var item in _greekSymbols)
        {
          outString = new Regex(string.Format(@"\({0}\)", item.Value)).Replace(outString, item.Key);
        }

        // All whitespace is removed after the bare names are replaced, so the word boundaries
        // there still see the spacing.
        outString = ConvertGreekSymbolsFromMapleToSmath(outString);
        outString = new Regex(@"\s+").Replace(outString, "");

        // This reverses the decimal-symbol change inside names. It must run before the
        // backquotes that delimit the names are removed below.
        Regex re = new Regex(string.Format(@"(?<=`(?!\d)\w+)\{0}(?=\w+`)", GlobalProfile.DecimalSymbolStandard));

        if (re.IsMatch(outString))
        {
          outString = re.Replace(outString, context.SessionProfile.DecimalSymbol.ToString());
        }

        re = new Regex(string.Format(@"(?<=^([^`]|`[^`]*`)*)(?<!\{0})\bI\b", context.SessionProfile.DecimalSymbol), RegexOptions.Multiline);

        if (re.IsMatch(outString))
        {
          outString = re.Replace(outString, "i");
        }

        // Remaining backquotes are dropped only after both name-based passes above.
        outString = outString.Replace("`", "");

        try
        {
          // A parse failure is returned as a quoted string of the exception message instead of
          // being thrown.
          terms = outString.ToMItem().ToTerms();
        }
        catch(Exception e)
        {
          terms = new TDouble(string.Format("\"{0}\"", e.Message)).ToTerms();
        }

        Plugin.LogInfo("[<-] {0}", outString);
      }

      return terms;
    }

    /// <summary>
    /// Replaces each whole-word Greek name and its surrounding whitespace by the letter; the word
    /// boundaries keep beta inside zbeta unchanged.
    /// </summary>
    private string ConvertGreekSymbolsFromMapleToSmath(string text)
    {
      foreach (var item in _greekSymbols)
      {
        text = new Regex(string.Format(@"\b\s*{0}\s*\b", item.Value)).Replace(text, item.Key);
      }

      return text;
    }

    public TermInfo GetTermInfo(string lang)
    {
      string description = _description.Any(p => p.Key.Equals(lang)) ? _description[lang] : _description["ENG"];

      return new TermInfo(
        Info.Text,
        Info.Type,
        description,
        FunctionSections.None,
        true,
        new ArgumentInfo[] { new ArgumentInfo(ArgumentSections.Text) }
      );
    }

    /// <summary>
    /// Always returns true and reports problems as the result. A missing interpreter gives a quoted
    /// File not found message, and a caught exception gives its message.
    /// </summary>
    public bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
    {
      string path = Plugin.MapleInterpreter;

      if (!File.Exists(path))
      {
        result = new Entry(string.Format("\"File not found: {0}\"", path)).ToTermsList().ToArray();

        return true;
      }

      // Restored after the try block; the catch does not rethrow, so caught failures still reach
      // the restore.
      string dir = Directory.GetCurrentDirectory();
      Directory.SetCurrentDirectory(Plugin.MapleDir);

      string inFile = @"in.tmp";
      string outFile = @"out.tmp";

      // Both temp files have fixed names in Plugin.TempDir and are reused by every call.
      inFile = Path.Combine(Plugin.TempDir, Path.GetFileName(inFile)).Replace(@"\\", @"\");
      outFile = Path.Combine(Plugin.TempDir, Path.GetFileName(outFile)).Replace(@"\\", @"\");

      try
      {
        if (!Directory.Exists(Plugin.TempDir))
        {
          Directory.CreateDirectory(Plugin.TempDir);
        }
        else
        {
          // Emptying existing files means a run that writes nothing reads back as empty rather
          // than as a previous result.
          File.WriteAllText(inFile, string.Empty);
          File.WriteAllText(outFile, string.Empty);
        }

        CreateTask(Entry.Create(args[0]), context, inFile, outFile);
        ExecuteTask(path, inFile);

        string outString = File.ReadAllText(outFile).Trim();
        result = ParseOutput(outString, context);
      }
      catch (Exception e)
      {
        result = new Entry(e.Message).ToTermsList().ToArray();
      }

      Directory.SetCurrentDirectory(dir);

      return true;
    }

    /// <summary>
    /// Does no numeric work and leaves result unchanged; it returns true.
    /// </summary>
    public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
    {
      return true;
    }
  }
}
