/*
 * Embeds a script editor in a worksheet region and runs the script through an external interpreter
 * when the region is evaluated. OnEvaluation first substitutes worksheet values for backtick
 * placeholders (ParseScript). It then writes the script to a temp input file with a
 * result-conversion block (CreateTask), runs the interpreter (ExecuteTask), and rewrites the
 * output file's text into worksheet syntax, stored as "ans" (ParseOutput). Mouse, key and wheel
 * events are forwarded to the text box, except for left-button drags that start on one of three
 * resize handles. The three mouse handlers share _resizeInitiated, _resizeDirection and _lastPoint
 * for those drags. Size, border, line numbers, back colour and the base64-encoded text round-trip
 * through ToXml and FromXml.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SMath.Controls;
using SMath.Math;
using SMath.Manager;
using Regions.FastColoredTextBoxNS;
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.IO;
using System.Drawing.Drawing2D;
using System.Text;
using SMath.Math.Symbolic;

namespace MaplePlugin
{
	public class Maple : RegionEvaluable
	{
		#region Declarations	
		/// <summary>
		/// Side length in pixels of each square resize handle, used both to draw the handles and to
		/// hit-test them.
		/// </summary>
		private const int HOLDER_SIZE = 6;
		/// <summary>
		/// Set when a mouse-down lands on a handle and cleared on left mouse-up. While it is set,
		/// left-button moves resize the region instead of going to the text box.
		/// </summary>
		private bool _resizeInitiated;
		private bool _showBorder;
		/// <summary>
		/// Chosen from the index of the grabbed handle: 0 gives UpDown, 1 gives LeftRight, 2 gives
		/// Both.
		/// </summary>
		private EnumResizeDirection _resizeDirection;
		/// <summary>
		/// Mouse position at the previous resize step; each move computes its size change against
		/// it.
		/// </summary>
		private PointF _lastPoint;
		private FastColoredTextBox _textBox;
		/// <summary>
		/// Greek characters paired with their spelled names. Both converters read it, one direction
		/// each. Pi is the only capitalised name.
		/// </summary>
		private Dictionary<string, string> _greekSymbols = new Dictionary<string, string>
		{
			{ "α", "alpha" },
			{ "β", "beta" },
			{ "γ", "gamma" },
			{ "δ", "delta" },
			{ "ε", "epsilon" },
			{ "ζ", "zeta" },
			{ "η", "eta" },
			{ "θ", "theta" },
			{ "ι", "iota" },
			{ "κ", "kappa" },
			{ "λ", "lambda" },
			{ "μ", "mu" },
			{ "ν", "nu" },
			{ "ξ", "xi" },
			{ "ο", "omicron" },
			{ "π", "Pi" },
			{ "ρ", "rho" },
			{ "σ", "sigma" },
			{ "τ", "tau" },
			{ "υ", "upsilon" },
			{ "φ", "phi" },
			{ "χ", "chi" },
			{ "ψ", "psi" },
			{ "ω", "omega" }
		};
		#endregion

		#region Constructor, Initialize
		/// <summary>
		/// New regions start at 300x200. The Size setter raises anything below 200x40.
		/// </summary>
		public Maple(SessionProfile sessionProfile)
			: base(sessionProfile)
		{
			Initialize();

			_textBox = new FastColoredTextBox(sessionProfile) { Parent = this };
			Size = new Size(300, 200);
		}

		/// <summary>
		/// Copy constructor used by Clone. Initialize runs first, and its border and description
		/// defaults are then overwritten with the source region's values.
		/// </summary>
		public Maple(Maple region)
			: base(region)
		{
			Initialize();
			_textBox = new FastColoredTextBox(region.SessionProfile) { Parent = this, BackColor = region.Textbox.BackColor, ShowLineNumbers = region.Textbox.ShowLineNumbers, Text = region.Textbox.Text };
			_textBox.GoHome();
			_showBorder = region.ShowBorder;
			DescriptionLocation = region.DescriptionLocation;
			Size = new Size(region.Size.Width, region.Size.Height);
			// The text box fills the whole region, matching what OnResize does.
			_textBox.Size = new Size(this.Size.Width, this.Size.Height);
		}

		/// <summary>
		/// Defaults shared by both constructors: border shown, no resize in progress, description
		/// below the region.
		/// </summary>
		private void Initialize()
		{
			_showBorder = true;
			_resizeDirection = EnumResizeDirection.None;
			DescriptionLocation = ElementPosition.Bottom;
		}
		#endregion

		#region Evaluate
		/// <summary>
		/// Each Greek character is replaced only when it stands as a whole word, together with any
		/// whitespace around it. "α+1" becomes "alpha+1", but "αx" is left alone because no word
		/// boundary follows α.
		/// </summary>
		private string ConvertGreekSymbolsFromSmathToMaple(string text)
		{
			foreach (KeyValuePair<string, string> symbol in _greekSymbols)
				text = new Regex(string.Format(@"\b\s*{0}\s*\b", symbol.Key)).Replace(text, symbol.Value);
			return text;
		}

		/// <summary>
		/// Word boundaries keep a short name such as "eta" from matching inside "beta" or "theta",
		/// so only whole-word names turn back into characters.
		/// </summary>
		private string ConvertGreekSymbolsFromMapleToSmath(string text)
		{
			foreach (KeyValuePair<string, string> symbol in _greekSymbols)
				text = new Regex(string.Format(@"\b\s*{0}\s*\b", symbol.Value)).Replace(text, symbol.Key);
			return text;
		}

		/// <summary>
		/// Copies the raw UTF-16 code units, two bytes per character in machine byte order.
		/// GetString reverses this for the base64 text stored in the worksheet file.
		/// </summary>
		private byte[] GetBytes(string str)
		{
			byte[] bytes = new byte[str.Length * sizeof(char)];
			System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
			return bytes;
		}

		/// <summary>
		/// Expects an even byte count, as GetBytes produces. The block copy needs all bytes.Length
		/// bytes to fit in the char array.
		/// </summary>
		private string GetString(byte[] bytes)
		{
			char[] chars = new char[bytes.Length / sizeof(char)];
			System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
			return new string(chars);
		}

		/// <summary>
		/// Rewrites a worksheet value into interpreter syntax. Whole-word i becomes I, whole-word e
		/// becomes exp(1), U+2261 becomes "=", Greek letters are spelled out, and braces become
		/// parentheses. For example, "2*i+e" becomes "2*I+exp(1)".
		/// </summary>
		private string SMathStringToMapleString(string text)
		{
			text = new Regex(@"\bi\b").Replace(text, @"I");
			text = new Regex(@"\be\b").Replace(text, @"exp(1)");
			text = new Regex(@"\u2261").Replace(text, @"=");
			text = ConvertGreekSymbolsFromSmathToMaple(text);
			text = text.Replace('{', '(').Replace('}', ')');
			return text;
		}

		/// <summary>
		/// Placeholders look like `::x` or `::v.2`, wrapped in backticks. Each pass replaces the
		/// first remaining one and then matches again over the whole string, because the edit
		/// shifts every later index.
		/// </summary>
		private string ParseScript(string text, Store store)
		{
			string parsedScript = text;
			Match matchSMathVariable = new Regex(@"`::\w+(\.(\d+|\w+)){0,1}`").Match(parsedScript);
			while (matchSMathVariable.Success)
			{
				string smathVariable = parsedScript.Substring(matchSMathVariable.Index, matchSMathVariable.Length);
				// Lookarounds strip the backticks and the leading "::", leaving only the
				// identifier.
				Match match = new Regex(@"(?<=`::)\w+(\.(\d+|\w+)){0,1}(?=`)").Match(smathVariable);
				string identifier = match.Value;
				Entry variable = new Entry(identifier);
				if (store.IsDefined(variable, false))
				{
					// The defined entry is preprocessed against the current store, and its text
					// form is converted into interpreter syntax.
					Entry computedVariable = SMath.Math.Computation.Preprocessing(variable, store);
					string val = SMathStringToMapleString(computedVariable.ToString());
					parsedScript = parsedScript.Remove(matchSMathVariable.Index, matchSMathVariable.Length).Insert(matchSMathVariable.Index, val);
				}
				else
					parsedScript = parsedScript.Remove(matchSMathVariable.Index, matchSMathVariable.Length).Insert(matchSMathVariable.Index, "");
				matchSMathVariable = new Regex(@"`::\w+(\.(\d+|\w+)){0,1}`").Match(parsedScript);
			}
			return parsedScript;
		}

		/// <summary>
		/// Writes the input file. The script must leave its result in the variable ans, which the
		/// appended block converts and writes to outFile before quitting.
		/// </summary>
		private void CreateTask(string script, string inFile, string outFile)
		{
			Plugin.LogInfo("[->] {0}", script);
			using (StreamWriter sw = File.CreateText(Path.GetFullPath(inFile)))
			{
				sw.WriteLine(@"interface(quiet=true);");

				int i;
				// Long scripts are split into 70-character lines ending in a backslash
				// continuation. A 150-character script gives two full lines plus a 10-character
				// remainder; a length that is a multiple of 70 leaves an empty last line.
				int fullChunks = script.Length / 70;
				for (i = 0; i < fullChunks; i++)
					sw.WriteLine(script.Substring(i * 70, 70) + @"\");

				sw.WriteLine(script.Substring(i * 70, script.Length % 70));
				// Backslashes are doubled so a Windows path survives as a string literal inside
				// the script.
				sw.WriteLine("writeto(\"{0}\"):", outFile.Replace("\\", @"\\"));
				// Reduces ans to a single symbol. Expression sequences become "mat(...,n,1)" text.
				// Sets become the same form built from the second operand of each element (an
				// equation's right side). Series are converted to polynomials; other types go
				// through string conversion.
				sw.WriteLine("if ( whattype( ans ) = `exprseq` ) then \n" +
					"    convert( convert( cat( `mat(`, substring( convert( [ans], string ), 2..-2 ), `,`, nops( [ans] ), `,1)` ), string ), symbol );\n" +
					"elif ( whattype( ans ) = `set` ) then \n" +
					"    convert( convert( cat(`mat(`,substring(convert(map2(op,2,[ans[i]$i=1..nops(ans)]),string),2..-2),`,`,nops(ans),`,1)`), string ), symbol );\n" +
					"elif ( whattype( ans ) = `symbol` ) then \n" +
					"    convert( convert( eval( ans ), string ), symbol ); \n" +
					"elif ( whattype( ans ) = `series` ) then \n" +
					"    convert( convert( ans, polynom) , symbol ); \n" +
					"elif ( whattype( ans ) = `string` ) then \n" +
					"    convert( ans, symbol ); \n" +
					"else \n" +
					"    convert( convert( ans, string ), symbol ); fi;");
				sw.WriteLine("quit:");
				sw.Close();
			}
		}

		/// <summary>
		/// Runs the interpreter on the input file from MapleDir. Only the error stream is
		/// redirected; the result arrives through the output file.
		/// </summary>
		private void ExecuteTask(string appPath, string inFile)
		{
			using (Process maple = Process.Start(new ProcessStartInfo
			{
				FileName = Plugin.IsRunningOnMono ? appPath : string.Format(@"""{0}""", appPath),
				Arguments = string.Format(@"""{0}""", inFile.Replace(@"\\", @"\")),
				WorkingDirectory = Plugin.MapleDir,
				UseShellExecute = false, 
				CreateNoWindow = true,
				RedirectStandardOutput = false, 
				RedirectStandardInput = false,
				RedirectStandardError = true
			}))
			{
				// get the error stream
				string stdErr = maple.StandardError.ReadToEnd();

				// Standard error is read to the end before WaitForExit; waiting first could block
				// on a full error pipe.
				if (stdErr.Length > 0)
					Plugin.LogError(stdErr);
				
				maple.WaitForExit();
			}
		}

		/// <summary>
		/// Error texts and empty output become quoted-string entries, so they appear as text
		/// results. Any other output is rewritten step by step into worksheet syntax and then
		/// parsed by Converter.
		/// </summary>
		private Entry ParseOutput(string outString, Store context)
		{
			if (Regex.IsMatch(outString, @"\Aon line \d+, syntax error"))
			{
				// Carriage-return breaks, with the whitespace around them, become "|". The message
				// is cut to 80 characters.
				outString = new Regex(@"\s*\r\s*").Replace(outString, "|");
				if (outString.Length > 80)
					outString = outString.Substring(0, 80);
				return new Entry(string.Format(@"""{0}""", outString));
			}
			if (Regex.IsMatch(outString, @"\AError\b"))
			{
				outString = new Regex(@"\s*\r\s*").Replace(outString, " ");
				if (outString.Length > 80)
					outString = outString.Substring(0, 80);
				return new Entry(string.Format(@"""{0}""", outString));
			}
			if (outString == "")
				return new Entry(@"""empty""");

			// Only a leading line that starts with "Warning" is dropped.
			outString = new Regex(@"\AWarning.*\n").Replace(outString, "");
			// Joins lines that end in a backslash and a carriage return, the same continuation
			// style CreateTask writes.
			outString = new Regex(@"\\\s*\r\s*").Replace(outString, "");

			// array(1..n,[...]) -> mat(...,n,1)
			Match matchArrayOfCol = new Regex(@"array\(\s*\d+\s*\.\.\s*\d+\s*,\s*\[.*\]\s*\)").Match(outString);
			while (matchArrayOfCol.Success)
			{
				string marrayOfCol = outString.Substring(matchArrayOfCol.Index, matchArrayOfCol.Length);
				string dimrow = new Regex(@"(?<=\(\s*\d+\s*\.\.\s*)\d+").Match(marrayOfCol).Value;
				string newarrayOfCol = "mat(";
				for (int i = 1; i <= int.Parse(dimrow); i++)
				{
					// The element pattern is greedy, but its lookahead forces backtracking until
					// the value ends right before ",(k)=" or "]".
					newarrayOfCol += new Regex(string.Format(@"(?<=\({0}\)=\s*)(\w|[^=])+(?=((,\(\d+\)=)|(\s*\])))", i)).Match(marrayOfCol).Value;
					newarrayOfCol += ",";
				}
				marrayOfCol = string.Format("{0}{1},1)", newarrayOfCol, dimrow);
				outString = outString.Remove(matchArrayOfCol.Index, matchArrayOfCol.Length).Insert(matchArrayOfCol.Index, marrayOfCol);
				matchArrayOfCol = new Regex(@"array\(\s*\d+\s*\.\.\s*\d+\s*,\s*\[.*\]\s*\)").Match(outString);
			}

			// array(1..n,1..m,[...]) -> mat(...,n,m)
			Match matchArrayOfMatrix = new Regex(@"array\(\s*\d+\s*\.\.\s*\d+\s*,\s*\d+\s*\.\.\s*\d+\s*,\s*\[.*\]\s*\)").Match(outString);
			while (matchArrayOfMatrix.Success)
			{
				string marrayOfMatrix = outString.Substring(matchArrayOfMatrix.Index, matchArrayOfMatrix.Length);
				string dimrow = new Regex(@"(?<=\(\s*\d+\s*\.\.\s*)\d+").Match(marrayOfMatrix).Value;
				string dimcol = new Regex(@"(?<=,\s*\d+\s*\.\.\s*)\d+").Match(marrayOfMatrix).Value;
				string newarrayOfMatrix = "mat(";
				for(int i = 1; i <= int.Parse(dimrow); i++)
					for (int j = 1; j <= int.Parse(dimcol); j++)
					{
						newarrayOfMatrix += new Regex(string.Format(@"(?<=\({0},\s*{1}\)=\s*)(\w|[^=])+(?=((,\(\d+,\s*\d+\)=)|(\s*\])))", i, j)).Match(marrayOfMatrix).Value;
						newarrayOfMatrix += ",";
					}
				marrayOfMatrix = string.Format("{0}{1},{2})", newarrayOfMatrix, dimrow, dimcol);
				outString = outString.Remove(matchArrayOfMatrix.Index, matchArrayOfMatrix.Length).Insert(matchArrayOfMatrix.Index, marrayOfMatrix);
				matchArrayOfMatrix = new Regex(@"array\(\s*\d+\s*\.\.\s*\d+\s*,\s*\d+\s*\.\.\s*\d+\s*,\s*\[.*\]\s*\)").Match(outString);
			}

			// evaluate collection with brackets
			Match matchCollectionBrackets = new Regex(@"\b(\w+|\bel\(\w+,\d+\))\[\d+\]").Match(outString);
			while (matchCollectionBrackets.Success)
			{
				string txt = outString.Substring(matchCollectionBrackets.Index, matchCollectionBrackets.Length);
				string varname = new Regex(@"(?<=\b)(\w+|\bel\(\w+,\d+\))(?=\[)").Match(txt).Value;
				string index = new Regex(@"(?<=\[)\d+(?=\])").Match(txt).Value;
				outString = outString.Remove(matchCollectionBrackets.Index, matchCollectionBrackets.Length).Insert(matchCollectionBrackets.Index, string.Format("el({0},{1})", varname, index));
				matchCollectionBrackets = new Regex(@"\b(\w+|\bel\(\w+,\d+\))\[\d+\]").Match(outString);
			}
			
			// convert to smath string and remove blanks
			outString = ConvertGreekSymbolsFromMapleToSmath(outString);
			// All whitespace is removed before the symbol fix-ups, so the following patterns never
			// see blanks.
			outString = new Regex(@"\s+").Replace(outString, "");

			// postprocessing to cover smath behavior-definitions
			Regex behaviorRegex;
			// Inside a backtick-quoted name that does not start with a digit, the first standard
			// decimal symbol between word characters is replaced by the session's decimal symbol.
			behaviorRegex = new Regex(string.Format(@"(?<=`(?!\d)\w+)\{0}(?=\w+`)", SMath.Manager.GlobalProfile.DecimalSymbolStandard));
			if (behaviorRegex.IsMatch(outString))
				outString = behaviorRegex.Replace(outString, context.SessionProfile.DecimalSymbol.ToString());

			behaviorRegex = new Regex(string.Format(@"(?<=^([^`]|`[^`]*`)*)(?<!\{0})\bI\b", context.SessionProfile.DecimalSymbol), RegexOptions.ExplicitCapture);
			if (behaviorRegex.IsMatch(outString))
				outString = behaviorRegex.Replace(outString, @"i");

			// replace `
			outString = outString.Replace("`", "");

			Entry outEntry;
			// A conversion failure becomes a quoted-text entry holding the exception message, so
			// evaluation still produces a result.
			try
			{
				// Convert string into smath format
				outEntry = Entry.Create(Converter.ToMItem(outString).ToTerms());
			}
			catch (Exception ex)
			{
				outEntry = new Entry(string.Format(@"""{0}""", ex.Message));
			}
			Plugin.LogInfo("[<-] {0}", outString);
			return outEntry;
		}
		#endregion

		#region Draw, Layout
		/// <summary>
		/// Returns the handle squares in a fixed order: bottom-centre, right-centre, bottom-right
		/// corner. DoMouseDown relies on that order. For a 300x200 rect, width and height become
		/// 299 and 199, giving handles at (146.5,194), (294,96.5) and (294,194).
		/// </summary>
		private RectangleF[] CalculateHolders(RectangleF rect)
		{
			RectangleF[] holders = new RectangleF[3];
			float width = rect.Width - 1;
			float height = rect.Height - 1;
			Size holderSize = new Size(HOLDER_SIZE, HOLDER_SIZE);

			float baseX;
			float baseY;

			baseX = rect.X + ((width - HOLDER_SIZE) / 2);
			baseY = rect.Y + height - HOLDER_SIZE + 1;
			holders[0] = new RectangleF(new PointF(baseX, baseY), holderSize);

			baseX = rect.X + width - HOLDER_SIZE + 1;
			baseY = rect.Y + ((height - HOLDER_SIZE) / 2);
			holders[1] = new RectangleF(new PointF(baseX, baseY), holderSize);

			baseX = rect.X + width - HOLDER_SIZE + 1;
			baseY = rect.Y + height - HOLDER_SIZE + 1;
			holders[2] = new RectangleF(new PointF(baseX, baseY), holderSize);

			return holders;
		}

		/// <summary>
		/// rect is a struct copy, so shrinking it keeps the right and bottom edges inside the area
		/// without changing the caller's value.
		/// </summary>
		private void DrawFrame(SMath.Drawing.IGraphics g, RectangleF rect)
		{
			rect.Width--;
			rect.Height--;

			g.DrawRectangle(new SMath.Drawing.ColorPen(Color.Black), rect.X, rect.Y, rect.Width, rect.Height);
		}

		private void DrawHolders(SMath.Drawing.IGraphics g, RectangleF rect)
		{
			RectangleF[] holders = CalculateHolders(rect);

			for (int i = 0; i < holders.Length; i++)
				g.FillRectangle(new SMath.Drawing.ColorBrush(Color.Black), holders[i].X, holders[i].Y, holders[i].Width, holders[i].Height);
		}
		#endregion

		#region	Mouse routines
		/// <summary>
		/// The first handle containing the point starts a resize and returns, so the text box never
		/// sees that click. Hit-testing uses a rectangle 8 pixels smaller than the region in each
		/// dimension.
		/// </summary>
		private void DoMouseDown(MouseEventOptions e)
		{
			// calculate holders bounds
			RectangleF[] holders = CalculateHolders(new RectangleF(0, 0, this.Size.Width - 8, this.Size.Height - 8));
			
			// check resize holders
			int i;
			for (i = 0; i < holders.Length; i++)
				if (holders[i].Contains(e.X, e.Y))
				{
					_resizeInitiated = true;
					_lastPoint = e.Location;

					switch (i)
					{
						case 0:
							_resizeDirection = EnumResizeDirection.UpDown;
							break;
						case 1:
							_resizeDirection = EnumResizeDirection.LeftRight;
							break;
						case 2:
							_resizeDirection = EnumResizeDirection.Both;
							break;
					}
					return;
				}

			// Any other click is translated into text-box coordinates by subtracting its offset.
			// Exceptions thrown by the text box are swallowed.
			PointF pointInTextbox = new PointF(e.X - _textBox.Left, e.Y - _textBox.Top);
			try { _textBox.OnMouseDown(new MouseEventOptions(e.Button, e.Clicks, pointInTextbox.X, pointInTextbox.Y, e.Delta)); Invalidate(); }
			catch { }
		}

		private void DoMouseMove(MouseEventOptions e)
		{
			if ((e.Button == System.Windows.Forms.MouseButtons.Left) && _resizeInitiated)
			{
				// Delta is the previous position minus the current one. Moving right from X=100 to
				// X=110 gives -10, so the width grows by 10; the Size setter still enforces
				// 200x40.
				int deltaWidth = (int)(_lastPoint.X - e.X);
				int deltaHeight = (int)(_lastPoint.Y - e.Y);

				switch (_resizeDirection)
				{
					case EnumResizeDirection.UpDown:
						this.Size = new Size(
							this.Size.Width, this.Size.Height - deltaHeight);
						break;
					case EnumResizeDirection.LeftRight:
						this.Size = new Size(
							this.Size.Width - deltaWidth, this.Size.Height);
						break;
					case EnumResizeDirection.Both:
						this.Size = new Size(
							this.Size.Width - deltaWidth, this.Size.Height - deltaHeight);
						break;
				}

				// Storing the current point makes each move's change incremental rather than
				// measured from the drag start.
				_lastPoint = e.Location;
			}
			else
			{
				PointF pointInTextbox = new PointF(e.X - _textBox.Left, e.Y - _textBox.Top);
				try { _textBox.OnMouseMove(new MouseEventOptions(e.Button, e.Clicks, pointInTextbox.X, pointInTextbox.Y, e.Delta)); }
				catch { }
			}

			Invalidate();
		}

		private void DoMouseUp(MouseEventOptions e)
		{
			if ((e.Button == System.Windows.Forms.MouseButtons.Left) && _resizeInitiated)
			{
				// (-1,-1) marks that no drag point is held.
				_lastPoint = new PointF(-1, -1);
				_resizeInitiated = false;
			}
			else
			{
				PointF pointInTextbox = new PointF(e.X - _textBox.Left, e.Y - _textBox.Top);
				try { _textBox.OnMouseUp(new MouseEventOptions(e.Button, e.Clicks, pointInTextbox.X, pointInTextbox.Y, e.Delta)); }
				catch { }
			}

			Invalidate();
		}
		#endregion

		/// <summary>
		/// A focused region gets a frame and handles, and an unfocused one gets a frame only when
		/// the border is on. A non-evaluable region shows a 6x6 black square in its top-right
		/// corner.
		/// </summary>
		private void DoPaint(SMath.Drawing.IGraphics g, RectangleF rect)
		{
			if (Focused)
			{
				DrawFrame(g, rect);
				DrawHolders(g, rect);
			}
			else if (_showBorder)
				DrawFrame(g, rect);

			if (!Evaluable)
			{
				float dx = rect.Left + rect.Size.Width - 6;
				float dy = rect.Top;
				g.FillRectangle(new SMath.Drawing.ColorBrush(Color.Black), dx, dy, 6, 6);
			}
		}

		#region IRegion overrides
		public override RegionBase Clone()
		{
			return new Maple(this);
		}

		/// <summary>
		/// Uses the defaults of 300x200 when no properties are stored; border and line-number
		/// settings are then left untouched. The culture uses the standard decimal and list
		/// separators, so colour strings parse the same whatever the user's locale.
		/// </summary>
		public override void FromXml(StorageReader storage, FileParsingContext parsingContext)
		{
			// default
			int width = 300;
			int height = 200;

			CultureInfo cInfo = new CultureInfo("") { NumberFormat = { NumberDecimalSeparator = SMath.Manager.GlobalProfile.DecimalSymbolStandard.ToString() } };
			cInfo.TextInfo.ListSeparator = SMath.Manager.GlobalProfile.ArgumentsSeparatorStandard.ToString();
			var colorConverter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(Color));

			if (storage.Properties.Any())
			{
				width = storage.Properties.GetInt32("width", 300);
				height = storage.Properties.GetInt32("height", 200);
				_showBorder = storage.Properties.GetBoolean("border", true);

				_textBox.ShowLineNumbers = storage.Properties.GetBoolean("linenumbers", false);
				string backColor = storage.Properties.GetString("backcolor");
				// A missing or unparseable colour keeps the text box's current colour.
				if (!string.IsNullOrEmpty(backColor) && colorConverter.IsValid(backColor))
					_textBox.BackColor = (Color)colorConverter.ConvertFromString(null, cInfo, backColor);
			}

			Size = new Size(width, height);

			// texts
			var xmlReader = storage.GetXmlReader();

			xmlReader.MoveToElement();
			// Scans the region's child elements for "text", which holds base64 UTF-16 bytes. The
			// scan stops at an "input" element or at the end of the region's element.
			if (!xmlReader.IsEmptyElement)
			{
				string rootName = xmlReader.Name;
				while (xmlReader.Read())
				{
					xmlReader.MoveToContent();
					if (xmlReader.NodeType == System.Xml.XmlNodeType.Element)
					{
						if (xmlReader.Name == "text")
						{
							_textBox.Text = GetString(Convert.FromBase64String(xmlReader.ReadString()));
							_textBox.GoHome();
						}
						if (xmlReader.Name == "input")
							break;
					}
					if (xmlReader.NodeType == System.Xml.XmlNodeType.EndElement && xmlReader.Name.Equals(rootName))
						break;
				}
			}

			// Resize brings the text box to the loaded size before the base class reads its own
			// data.
			Resize();
			base.FromXml(storage, parsingContext);
		}

		/// <summary>
		/// Mirrors FromXml: same property keys, same culture for the colour, and the text stored as
		/// base64 so any characters and line breaks survive.
		/// </summary>
		public override void ToXml(StorageWriter storage, FileParsingContext parsingContext)
		{
			CultureInfo cInfo = new CultureInfo("") { NumberFormat = { NumberDecimalSeparator = SMath.Manager.GlobalProfile.DecimalSymbolStandard.ToString() } };
			cInfo.TextInfo.ListSeparator = SMath.Manager.GlobalProfile.ArgumentsSeparatorStandard.ToString();
			var colorConverter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(Color));

			storage.Properties.SetInt32("width", this.Size.Width);
			storage.Properties.SetInt32("height", this.Size.Height);
			storage.Properties.SetBoolean("border", _showBorder);
			storage.Properties.SetBoolean("linenumbers", _textBox.ShowLineNumbers);
			storage.Properties.SetString("backcolor", colorConverter.ConvertToString(null, cInfo, _textBox.BackColor));
			
			// ToXml text
			var xmlWriter = storage.GetXmlWriter();
			xmlWriter.WriteStartElement("text");
			byte[] bytes = GetBytes(_textBox.Text);
			xmlWriter.WriteBase64(bytes, 0, bytes.Length);
			xmlWriter.WriteEndElement();

			base.ToXml(storage, parsingContext);
		}

		/// <summary>
		/// After the base resize, the text box is set to the new region size.
		/// </summary>
		protected override void Resize()
		{
			base.Resize();
			this.OnResize(new EventArgs());
		}
		#endregion

		#region	Properties, Events

		/// <summary>
		/// Sizes below the minimum are raised. For example, 150x30 is stored as 200x40.
		/// </summary>
		[Regions.XmlSerializable]
		public override Size Size
		{
			get { return base.Size; }
			set
			{
				int width = value.Width < 200 ? 200 : value.Width;
				int height = value.Height < 40 ? 40 : value.Height;
				base.Size = new Size(width, height);
			}
		}

		[Regions.XmlSerializable]
		public bool ShowBorder
		{
			get { return _showBorder; }
			set
			{
				_showBorder = value;
				this.Invalidate();
			}
		}

		public FastColoredTextBox Textbox
		{
			get { return _textBox; }
		}

		/// <summary>
		/// Returns early while no text box exists.
		/// </summary>
		public void OnResize(EventArgs e)
		{
			if (_textBox == null)
				return;
			_textBox.Size = new Size(this.Size.Width, this.Size.Height);
		}

		/// <summary>
		/// Key events reach the base region first, then the text box, followed by a repaint.
		/// </summary>
		public override void OnKeyDown(KeyEventOptions e)
		{
			base.OnKeyDown(e);
			_textBox.OnKeyDown(e);
			Invalidate();
		}

		public override void OnKeyUp(KeyEventOptions e)
		{
			base.OnKeyUp(e);
			_textBox.OnKeyUp(e);
			Invalidate();
		}

		public override void OnKeyPress(KeyPressEventOptions e)
		{
			base.OnKeyPress(e);
			_textBox.OnKeyPress(e);
			Invalidate();
        }

		public override void OnMouseDown(MouseEventOptions e)
		{
			base.OnMouseDown(e);
			DoMouseDown(e);
		}
		
		public override void OnMouseMove(MouseEventOptions e)
		{
			base.OnMouseMove(e);
			DoMouseMove(e);
		}

		/// <summary>
		/// Unlike down and move, the resize handling here runs before the base call.
		/// </summary>
		public override void OnMouseUp(MouseEventOptions e)
		{
			DoMouseUp(e);
			base.OnMouseUp(e);
		}

		/// <summary>
		/// Wheel input goes to the text box in its own coordinates, and the base result is
		/// returned.
		/// </summary>
		public override bool OnMouseWheel(MouseEventOptions e, int wheelDelta)
		{
			PointF pointInTextbox = new PointF(e.X - _textBox.Left, e.Y - _textBox.Top);
			try { _textBox.OnMouseWheel(new MouseEventOptions(e.Button, e.Clicks, pointInTextbox.X, pointInTextbox.Y, e.Delta), wheelDelta); }
			catch { }
			return base.OnMouseWheel(e, wheelDelta);
		}

		/// <summary>
		/// Sets "ans" either to a message when the interpreter file is missing or to the parsed
		/// result. The current directory is switched to MapleDir and restored at the end; since the
		/// catch does not rethrow, restoration also follows caught errors.
		/// </summary>
		public override void OnEvaluation(SMath.Math.Store store)
		{
			// check maple path
			string appPath = Plugin.MapleInterpreter;
			if (!File.Exists(appPath))
			{
				store.AddDefinition("ans", new Entry(string.Format(@"""File not found: {0}""", appPath)));
				return;
			}
			
			string oldcd = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(Plugin.MapleDir);

			string inFile = "in.tmp";
			string outFile = "out.tmp";
			// Both temp files live in TempDir. Collapsing doubled backslashes keeps the paths in
			// the form CreateTask and ExecuteTask expect.
			inFile = Path.Combine(Plugin.TempDir, Path.GetFileName(inFile)).Replace(@"\\", @"\");
			outFile = Path.Combine(Plugin.TempDir, Path.GetFileName(outFile)).Replace(@"\\", @"\");

			try
			{
				if (!Directory.Exists(Plugin.TempDir))
					Directory.CreateDirectory(Plugin.TempDir);
				else
				{
					// clear in and out
					File.WriteAllText(inFile, string.Empty);
					File.WriteAllText(outFile, string.Empty);
				}
				
				string parsedScript = this.ParseScript(_textBox.Text, store);
				this.CreateTask(parsedScript, inFile, outFile);
				this.ExecuteTask(appPath, inFile);
				// Trimming lets ParseOutput's empty-string check also catch whitespace-only
				// output.
				string outString = File.ReadAllText(outFile).Trim();
				Entry outEntry = ParseOutput(outString, store);
				store.AddDefinition("ans", outEntry);
			}
			catch (Exception ex)
			{
				// On an exception the error is shown on the region, and "ans" is not redefined by
				// this run.
				this.ShowError(ex, Term.Empty);
			}

			Directory.SetCurrentDirectory(oldcd);
		}

		/// <summary>
		/// Draws in clip-local coordinates. The origin moves to the clip rectangle's corner and
		/// clipping is set to its size, then the text box paints first and the frame and handles go
		/// on top. Graphics state, clip and smoothing are restored afterwards.
		/// </summary>
		public override void OnPaint(PaintEventOptions e)
		{
			var g = e.Graphics.Unwrap<System.Drawing.Graphics>();
			SmoothingMode oldsm = g.SmoothingMode;
			g.SmoothingMode = SmoothingMode.None;
			float left = e.ClipRectangle.Location.X;
			float top = e.ClipRectangle.Location.Y;
			
			GraphicsState state = g.Save();
			Region clip = g.Clip;
			g.TranslateTransform(left, top);
			
			RectangleF clrect = new RectangleF(0, 0, e.ClipRectangle.Width, e.ClipRectangle.Height);
			g.SetClip(clrect);

			try
			{
				PaintEventOptions smathEvent = new PaintEventOptions(e.Graphics, new RectangleF(_textBox.Location, _textBox.Size));
				_textBox.OnPaint(smathEvent);
			}
			catch { }

			DoPaint(e.Graphics, clrect);
			g.Restore(state);
			g.Clip = clip;
			clip.Dispose();
			g.SmoothingMode = oldsm;
		}
		#endregion
		
		#region Enums
		private enum EnumResizeDirection
		{
			/// <summary>
			/// No resize is in progress.
			/// </summary>
			None,
			UpDown,
			LeftRight,
			Both
		}
		#endregion
	}
}
