/*
 * Three owner-drawn WinForms controls give the updater window its dark violet look. VioletButton
 * and VioletProgress turn on user painting with double buffering and draw everything themselves
 * with GDI+ calls. The button keeps a hover flag that mouse enter and leave set, and it repaints
 * on each change. The progress bar repaints whenever Maximum or Value is assigned. Glass lets the
 * Panel paint its own background and then adds a one-pixel border.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WorldZero
{
    /// <summary>
    /// The window's colours: a primary button is filled violet, a secondary one outlined.
    /// </summary>
    public class VioletButton : Button
    {
        /// <summary>
        /// Fixed at construction; OnPaint reads it only to choose the fill brush, and the violet
        /// outline is drawn either way.
        /// </summary>
        private readonly bool primary;
        /// <summary>
        /// Set by the mouse enter and leave overrides and read only by OnPaint.
        /// </summary>
        private bool hover;
        /// <summary>
        /// OnPaint never calls the base, so with UserPaint and AllPaintingInWmPaint the standard
        /// button look is not drawn at all.
        /// </summary>
        public VioletButton(bool primary){this.primary=primary;FlatStyle=FlatStyle.Flat;Cursor=Cursors.Hand;SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
        // Fits one line of the window's 10 pt text with room above and below.
        protected override Size DefaultSize{get{return new Size(150,40);}}
        /// <summary>
        /// Invalidate queues a repaint that picks up the new hover shade.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
        protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
        protected override void OnPaint(PaintEventArgs e)
        {
            // The disabled check comes first, so a disabled button keeps the dim shade even while
            // the pointer is over it.
            Color violet=!Enabled?Color.FromArgb(72,64,104):hover?Color.FromArgb(167,132,255):Color.FromArgb(139,92,246);
            using(var fill=new SolidBrush(primary?violet:Color.FromArgb(22,26,42)))e.Graphics.FillRectangle(fill,ClientRectangle);
            // The 2-pixel pen is inset by one pixel so the whole outline stays inside the client
            // area.
            using(var pen=new Pen(violet,2))e.Graphics.DrawRectangle(pen,1,1,Width-2,Height-2);
            // EndEllipsis cuts a caption that is too long with an ellipsis instead of wrapping it
            // onto a second line.
            TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,Enabled?Color.White:Color.FromArgb(140,144,162),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// A flat bar with a dark track, filled from the left in proportion to Value over Maximum.
    /// </summary>
    public class VioletProgress : Control
    {
        private int maximum=100,value;
        public VioletProgress(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
        public int Maximum{get{return maximum;}set{maximum=value;Invalidate();}}
        /// <summary>
        /// The setters do not clamp; OnPaint limits Value to Maximum when it draws.
        /// </summary>
        public int Value{get{return value;}set{this.value=value;Invalidate();}}
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(30,34,52));
            // Example: a 200 px wide bar with Value 30 and Maximum 120 fills 200*30/120 = 50 px.
            // The long cast keeps Width*value from overflowing, a Value above Maximum fills the
            // full width, and a Maximum of zero or less leaves the bar empty.
            using(var fill=new SolidBrush(Color.FromArgb(139,92,246)))e.Graphics.FillRectangle(fill,0,0,maximum<=0?0:(int)((long)Width*Math.Min(value,maximum)/maximum),Height);
        }
    }

    /// <summary>
    /// A panel a shade lighter than the window with a faint border.
    /// </summary>
    public class Glass : Panel
    {
        /// <summary>
        /// The 18 px padding keeps docked children off the border.
        /// </summary>
        public Glass(){BackColor=Color.FromArgb(17,21,34);Padding=new Padding(18);DoubleBuffered=true;}
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Width-1 and Height-1 keep the right and bottom edges of the one-pixel outline inside
            // the panel.
            using(var pen=new Pen(Color.FromArgb(44,50,74)))e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);
        }
    }
}
