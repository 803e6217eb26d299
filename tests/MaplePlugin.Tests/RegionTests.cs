/*
 * These tests create Maple regions through Worksheet.Region, which types the text in one key at a
 * time. They then call the key, mouse and storage handlers directly, as the host would. The tests
 * check three areas. One is caret movement and editing. Another is resizing by dragging the
 * bottom-right handle, with a minimum of 200x40. The last is that text, size, border, line numbers
 * and background colour survive both an XML round trip and Clone.
 */
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using SMath.Manager;
using Xunit;

namespace MaplePlugin.Tests
{
    /// <summary>Editing, resizing, saving and copying a Maple region, as the host drives it.</summary>
    public class RegionTests
    {
        private readonly Worksheet _sheet = new Worksheet(Worksheet.MapleStandIn);

        [Fact]
        public void KeysAndClicksEditItsText()
        {
            var region = (Maple)_sheet.Region("ab\ncd");
            foreach (Keys key in new[] { Keys.Back, Keys.Up, Keys.End, Keys.Left, Keys.Delete })
                region.OnKeyDown(new KeyEventOptions(key));
            region.OnKeyPress(new KeyPressEventOptions('X'));
            Assert.Equal("aX\nc", region.Textbox.Text);

            // Line 2, column 1 of the text box's fixed-width font.
            region.OnMouseDown(new MouseEventOptions(MouseButtons.Left, 1, 13, 24, 0));
            region.OnMouseUp(new MouseEventOptions(MouseButtons.Left, 1, 13, 24, 0));
            region.OnKeyPress(new KeyPressEventOptions('Y'));
            Assert.Equal("aX\ncY", region.Textbox.Text);
        }

        [Fact]
        public void DraggingTheCornerHandleResizesItNeverBelow200x40()
        {
            var region = (Maple)_sheet.Region("");
            // At 300x200 the bottom-right handle is hit at 286..292, 186..192.
            region.OnMouseDown(new MouseEventOptions(MouseButtons.Left, 1, 289, 189, 0));
            // The region grows by the pointer's movement, (+100, +50), so the default 300x200
            // becomes 400x250.
            region.OnMouseMove(new MouseEventOptions(MouseButtons.Left, 0, 389, 239, 0));
            Assert.Equal(new Size(400, 250), region.Size);
            // The text box is resized along with the region.
            Assert.Equal(region.Size, region.Textbox.Size);
            // Moving to (0,0) would shrink the region to 11x11, but it is clamped to 200x40.
            region.OnMouseMove(new MouseEventOptions(MouseButtons.Left, 0, 0, 0, 0));
            Assert.Equal(new Size(200, 40), region.Size);
        }

        [Fact]
        public void SavedAndClonedRegionsKeepTextAndSettings()
        {
            // Greek letters and ≡ check that text beyond ASCII survives saving.
            var region = (Maple)_sheet.Region("ans := diff(`::φ`, x);\nπ ≡ 3");
            region.Size = new Size(420, 180);
            region.ShowBorder = false;
            region.Textbox.ShowLineNumbers = true;
            region.Textbox.BackColor = Color.LightYellow;

            var xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml))
            {
                // ToXml writes into an element the caller has already opened, so the test opens
                // and closes one around it.
                writer.WriteStartElement("region");
                region.ToXml(new StorageWriter(writer), new FileParsingContext());
                writer.WriteEndElement();
            }
            var loaded = (Maple)_sheet.Region("");
            using (XmlReader reader = XmlReader.Create(new StringReader(xml.ToString())))
            {
                // MoveToContent leaves the reader on the region element before FromXml reads from
                // it.
                reader.MoveToContent();
                loaded.FromXml(new StorageReader(reader), new FileParsingContext());
            }

            foreach (Maple copy in new[] { loaded, (Maple)region.Clone() })
            {
                Assert.Equal(region.Textbox.Text, copy.Textbox.Text);
                Assert.Equal(new Size(420, 180), copy.Size);
                Assert.False(copy.ShowBorder);
                Assert.True(copy.Textbox.ShowLineNumbers);
                // Colors are compared with ToArgb because a named Color and one rebuilt from ARGB
                // values are not equal under Color equality.
                Assert.Equal(Color.LightYellow.ToArgb(), copy.Textbox.BackColor.ToArgb());
            }
        }
    }
}
