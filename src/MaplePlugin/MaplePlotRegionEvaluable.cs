/*
 * Holds a bitmap for a plot region and draws it at the region's size on each repaint, first
 * advancing animation frames when animate is set. Evaluation and resizing do nothing, clipboard
 * calls report success without touching the clipboard, and a mouse release requests a repaint.
 */
using System.Drawing;
using System.Drawing.Imaging;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;

namespace MaplePlugin
{
    public class MaplePlotRegionEvaluable : RegionEvaluable
    {
        public bool animate;
        /// <summary>
        /// Starts as a blank 200 by 200 bitmap made from the default Size.
        /// </summary>
        public Bitmap image;

        public MaplePlotRegionEvaluable(SessionProfile sessionProfile)
            : base(sessionProfile)
        {
            Size = new Size(200, 200);
            animate = false;
            image = new Bitmap(Size.Width, Size.Height);
        }

        public MaplePlotRegionEvaluable(MaplePlotRegionEvaluable region)
            : base(region)
        {
            animate = region.animate;
            // Builds a separate bitmap scaled to Size, so a clone never shares one image object
            // with its source.
            image = new Bitmap(region.image, Size);
        }

        public override void OnPaint(PaintEventOptions e)
        {
            base.OnPaint(e);
            try
            {
                if (animate)
                {
                    // Advances every image currently animated through ImageAnimator to its current
                    // frame before drawing.
                    ImageAnimator.UpdateFrames();
                }
                // The picture is drawn at the region's size from the clip origin, so a partial
                // repaint does not squeeze it. Coordinates are truncated to int.
                e.Graphics.DrawImage(SessionsManager.Current.Specifics.BitmapFromNativeImage<Bitmap>(image), new Rectangle((int)e.ClipRectangle.X, (int)e.ClipRectangle.Y, Size.Width, Size.Height));
            }
            catch (System.Exception ex)
            {
                // Errors are logged instead of rethrown, so a failed draw does not escape OnPaint.
                Plugin.LogError(ex.ToString());
            }
        }

        public override void OnEvaluation(Store store)
        {
        }

        protected override void Resize()
        {
        }

        public override RegionBase Clone()
        {
            return new MaplePlotRegionEvaluable(this);
        }

        public override bool Copy(IClipboardManager clipboard)
        {
            // Returns success without writing anything to the clipboard.
            return true;
        }

        public override bool Paste(IClipboardManager clipboard)
        {
            return true;
        }

        public override void OnMouseUp(MouseEventOptions e)
        {
            base.OnMouseUp(e);
            // Runs after the base handling and marks the region for repaint, so OnPaint draws it
            // again.
            base.Invalidate();
        }
    }
}
