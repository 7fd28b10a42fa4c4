// The painted base control and the clickable controls of the launcher
// window: a button, a text link and the title bar with its close box.

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SELSABEX.Launcher {
    // A double-buffered control that paints itself.
    internal class PaintControl : Control {
        internal PaintControl() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        public virtual void ApplyTheme() {
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Invalidate();
        }
    }

    // A focusable painted control that tracks hover and clicks on Enter and Space as well as on
    // the mouse.
    internal abstract class ClickControl : PaintControl {
        protected bool hover;

        protected ClickControl() {
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }

        protected override bool IsInputKey(Keys keyData) {
            return keyData == Keys.Enter || keyData == Keys.Space || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) { e.Handled = true; OnClick(EventArgs.Empty); }
            base.OnKeyDown(e);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    }

    // A rounded button: filled with the accent when Primary, outlined otherwise. While Loading it
    // shows a spinner and ignores clicks.
    internal sealed class ModernButton : ClickControl {
        private bool primary = true, loading;
        private float angle;
        private readonly Timer spin = new Timer { Interval = 30 };

        internal ModernButton(string text) {
            Text = text;
            Height = 46;
            Font = Ui.Font(10.5f, FontStyle.Bold);
            spin.Tick += (s, e) => { angle = (angle + 20) % 360; Invalidate(); };
        }

        internal bool Primary { get { return primary; } set { primary = value; Invalidate(); } }

        internal bool Loading {
            get { return loading; }
            set {
                loading = value;
                if (value) spin.Start(); else spin.Stop();
                Invalidate();
            }
        }

        protected override void OnClick(EventArgs e) { if (!loading) base.OnClick(e); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            Ui.Quality(g);
            bool lit = Enabled && (hover || Focused && ShowFocusCues);
            Color fill = primary ? (Enabled ? Theme.Accent : Theme.Border) : lit ? Theme.Hover : Theme.Bg;
            Color fore = primary ? (Enabled ? Color.White : Theme.Muted) : Enabled ? Theme.Text : Theme.Hint;
            using (GraphicsPath p = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10f)) {
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, p);
                using (Pen pen = new Pen(primary ? (lit ? Theme.AccentText : fill) : lit ? Theme.BorderHover : Theme.Border, Focused && ShowFocusCues ? 2f : 1f)) g.DrawPath(pen, p);
            }
            Rectangle text = ClientRectangle;
            if (loading) {
                // The spinner sits left of the text, which moves right by the same amount.
                int textWidth = TextRenderer.MeasureText(Text, Font).Width;
                float x = (Width - textWidth - 26) / 2f;
                Ui.Spinner(g, new RectangleF(x, (Height - 16) / 2f, 16, 16), angle, fore, 2f);
                text = new Rectangle((int)x + 26, 0, Width - (int)x - 26, Height);
            }
            TextRenderer.DrawText(g, Text, Font, text, fore,
                (loading ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter) | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) spin.Dispose();
            base.Dispose(disposing);
        }
    }

    // A clickable line of accent text, sized to its text; underlined on hover and focus.
    internal sealed class LinkText : ClickControl {
        internal LinkText(string text) {
            Text = text;
            Font = Ui.Font(9.5f, FontStyle.Bold);
            Size = TextRenderer.MeasureText(text, Font, new Size(1000, 40), TextFormatFlags.NoPadding) + new Size(4, 6);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            Color fore = Enabled ? Theme.AccentText : Theme.Hint;
            TextRenderer.DrawText(g, Text, Font, new Point(2, 2), fore, TextFormatFlags.NoPadding);
            if (Enabled && (hover || Focused && ShowFocusCues))
                using (Pen pen = new Pen(fore)) g.DrawLine(pen, 2, Height - 3, Width - 3, Height - 3);
        }
    }

    // The borderless window's title bar: icon, caption and close box. Dragging the bar moves its
    // window.
    internal sealed class TitleBar : PaintControl {
        private readonly Icon icon;
        private Point grab;

        internal TitleBar(Icon icon, string caption, bool closable) {
            this.icon = icon;
            // The close box comes first, since setting the font already lays the bar out.
            CloseButton = new CloseBox { Visible = closable };
            Controls.Add(CloseButton);
            Text = caption;
            Font = Ui.Font(9.5f, FontStyle.Regular);
        }

        internal Control CloseButton { get; }

        protected override void OnLayout(LayoutEventArgs e) {
            CloseButton.SetBounds(Width - 46, 0, 46, Height);
            base.OnLayout(e);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) grab = e.Location;
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            // The bar moves with its window, so the offset from the grab point is the distance to
            // move.
            Form window = FindForm();
            if (e.Button == MouseButtons.Left && window != null)
                window.Location = new Point(window.Left + e.X - grab.X, window.Top + e.Y - grab.Y);
            base.OnMouseMove(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            int x = 14;
            if (icon != null) { g.DrawIcon(icon, new Rectangle(x, (Height - 16) / 2, 16, 16)); x += 24; }
            TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Width - x - 50, Height), Theme.Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }

        private sealed class CloseBox : ClickControl {
            internal CloseBox() { TabStop = false; }

            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.Clear(hover ? Theme.Hover : Theme.Bg);
                Ui.Quality(g);
                float cx = Width / 2f, cy = Height / 2f;
                using (Pen pen = new Pen(hover ? Theme.Text : Theme.Muted, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                    g.DrawLine(pen, cx - 5, cy - 5, cx + 5, cy + 5);
                    g.DrawLine(pen, cx + 5, cy - 5, cx - 5, cy + 5);
                }
            }
        }
    }
}
