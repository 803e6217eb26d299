// Stand-in for the host program's manager library: profiles, events, storage and the plug-in contract.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;
using SMath.Controls;
using SMath.Drawing;
using SMath.Math;

namespace SMath.Manager
{
    public class SessionProfile
    {
        public SessionProfile() { DecimalSymbol = GlobalProfile.DecimalSymbolStandard; Language = "ENG"; }

        public char DecimalSymbol { get; set; }

        /// <summary>The session's language code, such as ENG or RUS.</summary>
        public string Language { get; set; }
    }

    public static class GlobalProfile
    {
        public const char DecimalSymbolStandard = '.';
        public const char ArgumentsSeparatorStandard = ',';
    }

    public static class SessionsManager
    {
        public static readonly Session Current = new Session();
    }

    public class Session
    {
        public Session() { Specifics = new Specifics(); }
        public Specifics Specifics { get; private set; }
    }

    public class Specifics
    {
        /// <summary>Images are System.Drawing images already, so they are handed back as they are.</summary>
        public T BitmapFromNativeImage<T>(object image) { return (T)image; }
    }

    /// <summary>What the host calls on a plug-in that it loads.</summary>
    public interface IWorksheetPlugin : IDisposable
    {
        void Initialize();
        TermInfo[] GetFunctions(SessionProfile sessionProfile);
        bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result);
        RegionBase CreateRegion(SessionProfile sessionProfile);
    }

    public enum FunctionSections { None }

    public enum ArgumentSections { Text }

    public class ArgumentInfo
    {
        public ArgumentInfo(ArgumentSections section) { }
    }

    /// <summary>A function as the host lists it.</summary>
    public class TermInfo
    {
        public TermInfo(string text, TermType type, string description, FunctionSections section, bool visible, params ArgumentInfo[] arguments)
        {
            Text = text;
            Description = description;
            Arguments = arguments;
        }

        public string Text { get; private set; }
        public string Description { get; private set; }
        public ArgumentInfo[] Arguments { get; private set; }
    }

    public class MouseEventOptions
    {
        public MouseEventOptions(MouseButtons button, int clicks, float x, float y, int delta)
        {
            Button = button;
            Clicks = clicks;
            X = x;
            Y = y;
            Delta = delta;
        }

        public MouseButtons Button { get; private set; }
        public int Clicks { get; private set; }
        public float X { get; private set; }
        public float Y { get; private set; }
        public int Delta { get; private set; }
        public PointF Location { get { return new PointF(X, Y); } }
    }

    public class KeyEventOptions
    {
        public KeyEventOptions(Keys keyCode) { KeyCode = keyCode; }
        public Keys KeyCode { get; private set; }
    }

    public class KeyPressEventOptions
    {
        public KeyPressEventOptions(char keyChar) { KeyChar = keyChar; }
        public char KeyChar { get; private set; }
    }

    public class PaintEventOptions
    {
        public PaintEventOptions(IGraphics graphics, RectangleF clipRectangle)
        {
            Graphics = graphics;
            ClipRectangle = clipRectangle;
        }

        public IGraphics Graphics { get; private set; }
        public RectangleF ClipRectangle { get; private set; }
    }

    public interface IClipboardManager { }

    public class FileParsingContext { }

    /// <summary>A region's attributes in a worksheet file.</summary>
    public class StorageProperties : Dictionary<string, string>
    {
        private readonly XmlWriter _writer;

        public StorageProperties(XmlWriter writer) { _writer = writer; }

        public StorageProperties(XmlReader reader)
        {
            if (reader.MoveToFirstAttribute())
            {
                do this[reader.Name] = reader.Value; while (reader.MoveToNextAttribute());
                reader.MoveToElement();
            }
        }

        public int GetInt32(string name, int defaultValue)
        {
            string value;
            return TryGetValue(name, out value) ? int.Parse(value, CultureInfo.InvariantCulture) : defaultValue;
        }

        public bool GetBoolean(string name, bool defaultValue)
        {
            string value;
            return TryGetValue(name, out value) ? bool.Parse(value) : defaultValue;
        }

        public string GetString(string name)
        {
            string value;
            return TryGetValue(name, out value) ? value : null;
        }

        public void SetInt32(string name, int value) { SetString(name, value.ToString(CultureInfo.InvariantCulture)); }

        public void SetBoolean(string name, bool value) { SetString(name, value ? "true" : "false"); }

        public void SetString(string name, string value)
        {
            this[name] = value;
            _writer.WriteAttributeString(name, value);
        }
    }

    /// <summary>Reads a region from its element in a worksheet file; the reader stands on that element.</summary>
    public class StorageReader
    {
        private readonly XmlReader _reader;

        public StorageReader(XmlReader reader)
        {
            _reader = reader;
            Properties = new StorageProperties(reader);
        }

        public StorageProperties Properties { get; private set; }

        public XmlReader GetXmlReader() { return _reader; }
    }

    /// <summary>Writes a region into its element of a worksheet file; the writer has just started that element.</summary>
    public class StorageWriter
    {
        private readonly XmlWriter _writer;

        public StorageWriter(XmlWriter writer)
        {
            _writer = writer;
            Properties = new StorageProperties(writer);
        }

        public StorageProperties Properties { get; private set; }

        public XmlWriter GetXmlWriter() { return _writer; }
    }
}
