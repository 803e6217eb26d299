/*
 * Mouse event arguments that also carry a style and one of its visual markers.
 */
using SMath.Manager;

namespace Regions
{
    public delegate void EventArgsHandler<MouseEventOptions>(object sender, MouseEventOptions e);

    public class VisualMarkerEventArgs : MouseEventOptions
    {
        public Style Style { get; private set; }
        public StyleVisualMarker Marker { get; private set; }

        /// <summary>
        /// Button and position come from args, while the click count is fixed at 1 and the last
        /// value at 0.
        /// </summary>
        public VisualMarkerEventArgs(Style style, StyleVisualMarker marker, MouseEventOptions args)
            : base(args.Button, 1, args.X, args.Y, 0)
        {
            this.Style = style;
            this.Marker = marker;
        }
    }
}
