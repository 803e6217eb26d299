// The host's part and no more: it starts the plug-in and takes each argument as one worksheet line.
//   NAME:=EXPR   defines NAME in the worksheet
//   FILE         a Maple region with the file's text typed into it (a .xml file saved by an earlier run is
//                loaded instead), evaluated, saved to FILE.xml and painted, focused, to FILE.png
//   EXPR         an expression whose root is a function of the plug-in: prints EXPR = RESULT
// With no arguments it lists the functions that the plug-in handles.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml;
using MaplePlugin;
using SMath.Controls;
using SMath.Drawing;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Symbolic;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var profile = new SessionProfile();
            var store = new Store(profile);
            using (var plugin = new Plugin())
            {
                plugin.Initialize();
                if (args.Length == 0)
                    foreach (TermInfo info in plugin.GetFunctions(profile))
                        Console.WriteLine("{0}({1}): {2}", info.Text, info.Arguments.Length, info.Description);
                foreach (string line in args)
                {
                    int define = line.IndexOf(":=");
                    if (define > 0)
                        store.AddDefinition(line.Substring(0, define).Trim(), Entry.Create(line.Substring(define + 2).ToMItem().ToTerms()));
                    else if (File.Exists(line))
                        RunRegion(plugin, store, line);
                    else
                        Console.WriteLine(Evaluate(plugin, store, line));
                }
            }
        }

        private static string Evaluate(IWorksheetPlugin plugin, Store store, string line)
        {
            Term[] terms = line.ToMItem().ToTerms();
            Term root = terms[terms.Length - 1];
            // The root's arguments, each the run of postfix terms that makes one operand, last first.
            var args = new Term[root.ArgsCount][];
            int end = terms.Length - 1;
            for (int i = args.Length - 1; i >= 0; i--)
            {
                int start = end;
                for (int open = 1; open > 0; open += terms[start].ArgsCount - 1)
                    start--;
                args[i] = terms.Skip(start).Take(end - start).ToArray();
                end = start;
            }
            Term[] result = null;
            return plugin.ExpressionEvaluation(root, args, ref store, ref result)
                ? string.Format("{0} = {1}", line, Entry.Create(result))
                : string.Format("{0}: the plug-in does not handle {1}", line, root.Text);
        }

        private static void RunRegion(IWorksheetPlugin plugin, Store store, string file)
        {
            var region = (RegionEvaluable)plugin.CreateRegion(store.SessionProfile);
            bool saved = Path.GetExtension(file) == ".xml";
            if (saved)
                using (XmlReader reader = XmlReader.Create(file))
                {
                    reader.MoveToContent();
                    region.FromXml(new StorageReader(reader), new FileParsingContext());
                }
            else
                foreach (char c in File.ReadAllText(file).Replace("\r", ""))
                    region.OnKeyPress(new KeyPressEventOptions(c == '\n' ? '\r' : c));

            store.Remove("ans");
            region.OnEvaluation(store);
            Console.WriteLine(store.ContainsKey("ans") ? "ans = " + store["ans"] : "error: " + region.Error.Message);
            if (saved)
                return;

            using (XmlWriter writer = XmlWriter.Create(file + ".xml", new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("region");
                region.ToXml(new StorageWriter(writer), new FileParsingContext());
                writer.WriteEndElement();
            }
            region.Focused = true;
            using (var bitmap = new Bitmap(region.Size.Width, region.Size.Height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    region.OnPaint(new PaintEventOptions(new GdiGraphics(g), new RectangleF(0, 0, bitmap.Width, bitmap.Height)));
                }
                bitmap.Save(file + ".png", ImageFormat.Png);
            }
        }
    }
}
