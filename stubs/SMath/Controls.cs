// Stand-in for the host program's region classes: a worksheet region's state and the calls the host makes on it.
using System;
using System.Drawing;
using SMath.Manager;
using SMath.Math;

namespace SMath.Controls
{
    public enum ElementPosition { Bottom }

    public abstract class RegionBase
    {
        private Size _size;

        protected RegionBase(SessionProfile sessionProfile) { SessionProfile = sessionProfile; }

        protected RegionBase(RegionBase region) : this(region.SessionProfile) { Size = region.Size; }

        public SessionProfile SessionProfile { get; private set; }

        public virtual Size Size
        {
            get { return _size; }
            set { _size = value; Resize(); }
        }

        /// <summary>Set by the host while the region has the keyboard.</summary>
        public bool Focused { get; set; }

        protected virtual void Resize() { }

        /// <summary>The stand-in host paints only when asked to, so there is nothing to schedule.</summary>
        public void Invalidate() { }

        public abstract RegionBase Clone();

        public virtual void FromXml(StorageReader storage, FileParsingContext parsingContext) { }
        public virtual void ToXml(StorageWriter storage, FileParsingContext parsingContext) { }
        public virtual void OnPaint(PaintEventOptions e) { }
        public virtual void OnKeyDown(KeyEventOptions e) { }
        public virtual void OnKeyUp(KeyEventOptions e) { }
        public virtual void OnKeyPress(KeyPressEventOptions e) { }
        public virtual void OnMouseDown(MouseEventOptions e) { }
        public virtual void OnMouseMove(MouseEventOptions e) { }
        public virtual void OnMouseUp(MouseEventOptions e) { }
        public virtual bool OnMouseWheel(MouseEventOptions e, int wheelDelta) { return false; }
        public virtual bool Copy(IClipboardManager clipboard) { return false; }
        public virtual bool Paste(IClipboardManager clipboard) { return false; }
    }

    public abstract class RegionEvaluable : RegionBase
    {
        protected RegionEvaluable(SessionProfile sessionProfile) : base(sessionProfile) { Evaluable = true; }

        protected RegionEvaluable(RegionEvaluable region) : base(region) { Evaluable = region.Evaluable; }

        public bool Evaluable { get; set; }

        public ElementPosition DescriptionLocation { get; set; }

        /// <summary>The last error of an evaluation, kept for the host to show.</summary>
        public Exception Error { get; private set; }

        public abstract void OnEvaluation(Store store);

        protected void ShowError(Exception exception, Term term) { Error = exception; }
    }
}
