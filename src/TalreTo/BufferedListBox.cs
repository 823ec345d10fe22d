/*
 * Provides a double-buffered ListBox that tracks the item under the mouse in HoveredIndex, which
 * is -1 when the pointer is over no item or has left the control. It repaints only when that index
 * actually changes.
 */
using System.Windows.Forms;
namespace TalreTo
{
    internal sealed class BufferedListBox:ListBox
    {
        public int HoveredIndex { get; private set; } = -1;
        public BufferedListBox()
        {
            DoubleBuffered=true;SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);UpdateStyles();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // IndexFromPoint returns -1 over empty space below the items, which matches the
            // no-hover value.
            int index=IndexFromPoint(e.Location);
            if(index!=HoveredIndex){HoveredIndex=index;Invalidate();}
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(System.EventArgs e)
        {
            // Leaving the control resets the hover state so no item stays highlighted.
            if(HoveredIndex!=-1){HoveredIndex=-1;Invalidate();}
            base.OnMouseLeave(e);
        }
    }
}
