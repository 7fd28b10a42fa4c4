// Custom-drawn form controls for the modern launcher window: a check box,
// a text field with an inner edit, an auto-growing notice banner, a
// dropdown, and the dialog base that the account dialogs build upon.
// Everything is GDI-drawn double-buffered controls.

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using _i.Backend;

namespace SELSABEX.Launcher {
    // A square check box with a check mark. It carries its own Checked
    // flag instead of borrowing the check box control.
    internal sealed class ModernCheckBox : PaintControl {
        /// <summary>
        /// hover only colours the border when the box is neither checked nor showing a focus cue,
        /// and isChecked is the backing field behind Checked.
        /// </summary>
        private bool hover, isChecked;

        /// <summary>
        /// Raised by the Checked setter only when the value actually changes, after a repaint has
        /// been queued; assigning the current value raises nothing.
        /// </summary>
        internal event EventHandler CheckedChanged;

        internal bool Checked {
            get { return isChecked; }
            set {
                // This early return lets a CheckedChanged handler assign the same value again
                // without the setter running a second time.
                if (isChecked == value) return;
                isChecked = value;
                Invalidate();
                // The delegate is copied to a local before the null test, so a handler removed
                // between the test and the call cannot leave a null to invoke.
                EventHandler h = CheckedChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        internal ModernCheckBox(string text) {
            Text = text;
            Cursor = Cursors.Hand;
            Font = Ui.Font(9.5f, FontStyle.Regular);
            Height = 24;
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            // The width is the 24 px box column, plus the measured label, plus 4 px of slack. For
            // example, a label measuring 100 px gives a width of 128, and the label is drawn from
            // x = 25.
            Width = 24 + TextRenderer.MeasureText(text, Font, new Size(1000, 40), TextFormatFlags.NoPadding).Width + 4;
        }

        /// <summary>
        /// Toggling goes through Checked, so CheckedChanged fires before the base Click event
        /// reaches subscribers.
        /// </summary>
        protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        /// <summary>
        /// Space counts as an input key so that OnKeyDown receives it, giving the same toggle as a
        /// mouse click.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) {
            return keyData == Keys.Space || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.KeyCode == Keys.Space) { e.Handled = true; Checked = !Checked; }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Paints the background, then the rounded 17 px box (at y = (24 - 18) / 2 = 3 for the
        /// default height), then its border, the check mark when checked, and finally the label.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            Ui.Quality(g);

            RectangleF box = new RectangleF(1, (Height - 18) / 2f, 17, 17);
            using (GraphicsPath p = Ui.Round(box, 5f)) {
                using (SolidBrush b = new SolidBrush(isChecked ? Theme.Accent : Theme.Field)) g.FillPath(b, p);
                // Border priority: a visible keyboard focus cue uses a 2 px AccentText pen;
                // otherwise the colour is Accent when checked, BorderHover when hovered, and
                // Border in all other cases.
                using (Pen pen = new Pen(Focused && ShowFocusCues ? Theme.AccentText
                     : isChecked ? Theme.Accent : hover ? Theme.BorderHover : Theme.Border, Focused && ShowFocusCues ? 2f : 1f)) {
                    g.DrawPath(pen, p);
                }
            }
            if (isChecked) {
                using (Pen pen = new Pen(Color.White, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
                    // These three points are offsets from the box origin and form the check mark
                    // inside the 17 px square.
                    g.DrawLines(pen, new PointF[] {
                        new PointF(box.X + 4, box.Y + 8.5f),
                        new PointF(box.X + 7.3f, box.Y + 11.8f),
                        new PointF(box.X + 12.5f, box.Y + 5.2f)
                    });
                }
            }

            // The label is centred vertically with integer division; a disabled control draws it
            // in the Hint colour.
            TextRenderer.DrawText(g, Text, Font, new Point(25, (Height - Font.Height) / 2),
                Enabled ? Theme.Muted : Theme.Hint, TextFormatFlags.NoPadding);
        }
    }

    // A rounded text field with a leading glyph. An inner borderless
    // TextBox owns editing, selection, and the caret; this control draws
    // the frame and places the inner box to the right of the icon. A
    // password field also carries a show/hide eye toggle.
    internal sealed class ModernTextBox : PaintControl {
        /// <summary>
        /// The inner edit holds all text state; Text, Clear and Focus on this control forward to
        /// it.
        /// </summary>
        private readonly TextBox box = new TextBox { BorderStyle = BorderStyle.None };
        /// <summary>
        /// The placeholder label sits at the same x as the edit and forwards clicks to it as focus.
        /// </summary>
        private readonly Label hint = new Label { AutoSize = false, Cursor = Cursors.IBeam };
        private readonly Glyph icon;
        private readonly bool secret;
        /// <summary>
        /// reveal means the password is currently shown as plain text; eyeHover tracks whether the
        /// pointer is inside EyeRect.
        /// </summary>
        private bool hover, reveal, eyeHover;

        internal ModernTextBox(string placeholder, Glyph icon, bool secret = false) {
            this.icon = icon;
            this.secret = secret;
            Height = 46;
            Font = Ui.Font(10.5f, FontStyle.Regular);
            // The outer control takes no focus and has no tab stop, so Tab lands only on the inner
            // edit.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;

            box.TabStop = true;
            box.Font = Font;
            box.UseSystemPasswordChar = secret;
            // Secret fields accept up to 128 characters and plain fields up to 254.
            box.MaxLength = secret ? 128 : 254;
            hint.Text = placeholder;
            hint.Font = Font;
            hint.TextAlign = ContentAlignment.MiddleLeft;
            hint.Click += (s, e) => box.Focus();
            Controls.Add(hint);
            Controls.Add(box);

            // Edits refresh the placeholder and re-raise TextChanged from this control, so
            // subscribers here see every change made in the inner edit.
            box.TextChanged += (s, e) => { UpdateHint(); OnTextChanged(EventArgs.Empty); };
            // Entering and leaving repaint the control because the frame colour and stroke width
            // depend on box.Focused.
            box.Enter += (s, e) => { UpdateHint(); Invalidate(); };
            box.Leave += (s, e) => { UpdateHint(); Invalidate(); };
            // Hover is recomputed from the cursor position over the whole client area, because
            // moving onto a child fires Leave on the parent while the pointer is still inside the
            // frame.
            box.MouseEnter += (s, e) => TrackHover();
            box.MouseLeave += (s, e) => TrackHover();
            hint.MouseEnter += (s, e) => TrackHover();
            hint.MouseLeave += (s, e) => TrackHover();
            // Inner bounds are recomputed on every layout pass, so they follow any resize of the
            // control.
            Layout += (s, e) => PlaceInner();

            ApplyTheme();
        }

        // The underlying edit, exposed for Form.AcceptButton.
        internal TextBox Inner { get { return box; } }

        /// <summary>
        /// Assigning null stores an empty string.
        /// </summary>
        public override string Text { get { return box.Text; } set { box.Text = value ?? ""; } }

        internal void Clear() { box.Clear(); }
        internal bool Focus() { return box.Focus(); }

        /// <summary>
        /// The left 46 px are reserved for the icon, which is drawn at x 16 with width 18. The
        /// right margin is 46 px when the eye toggle is present and 16 px otherwise, and widths
        /// never drop below 10. For example, a secret field 300 px wide gives an edit 208 px wide,
        /// centred vertically.
        /// </summary>
        private void PlaceInner() {
            int iconSpace = 46;
            int right = secret ? 46 : 16;
            int h = box.PreferredHeight;
            box.SetBounds(iconSpace, (Height - h) / 2, Math.Max(10, Width - iconSpace - right), h);
            // The placeholder fills nearly the full height (2 px inset top and bottom), so a click
            // anywhere in the text column lands on it.
            hint.SetBounds(iconSpace, 2, Math.Max(10, Width - iconSpace - right), Height - 4);
        }

        /// <summary>
        /// The placeholder shows only while the edit is empty and unfocused.
        /// </summary>
        private void UpdateHint() { hint.Visible = box.Text.Length == 0 && !box.Focused; }

        private void TrackHover() {
            hover = ClientRectangle.Contains(PointToClient(Cursor.Position));
            Invalidate();
        }

        /// <summary>
        /// The eye hit area is the rightmost 44 px at full height. It lies inside the 46 px right
        /// margin, so clicks there reach this control rather than the edit.
        /// </summary>
        private Rectangle EyeRect { get { return new Rectangle(Width - 44, 0, 44, Height); } }

        protected override void OnMouseEnter(EventArgs e) { TrackHover(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the eye hover state and restores the text cursor.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { TrackHover(); eyeHover = false; Cursor = Cursors.IBeam; base.OnMouseLeave(e); }

        /// <summary>
        /// The cursor and repaint change only when the pointer crosses the eye boundary, not on
        /// every move.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) {
            bool over = secret && EyeRect.Contains(e.Location);
            if (over != eyeHover) { eyeHover = over; Cursor = over ? Cursors.Hand : Cursors.IBeam; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            // An eye click flips reveal, sets the password mask to its inverse, and keeps focus in
            // the edit. Any other click simply focuses the edit.
            if (secret && EyeRect.Contains(e.Location)) {
                reveal = !reveal;
                box.UseSystemPasswordChar = !reveal;
                box.Focus();
                Invalidate();
            } else {
                box.Focus();
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// The children are not drawn by OnPaint, so the theme colours must be copied into them
        /// here before the base call.
        /// </summary>
        public override void ApplyTheme() {
            box.BackColor = Theme.Field;
            box.ForeColor = Theme.Text;
            hint.BackColor = Theme.Field;
            hint.ForeColor = Theme.Hint;
            base.ApplyTheme();
        }

        /// <summary>
        /// The inner edit mirrors the enabled state, so a disabled field cannot be typed into.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { box.Enabled = Enabled; Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            Ui.Quality(g);

            // The half-pixel offset and the 1.5 px shrink keep the stroke on pixel centres and
            // inside the bounds.
            RectangleF fieldRect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // Focus is read from the inner edit because this control itself never holds focus.
            bool focused = box.Focused;
            using (GraphicsPath p = Ui.Round(fieldRect, 10f)) {
                using (SolidBrush b = new SolidBrush(Theme.Field)) g.FillPath(b, p);
                using (Pen pen = new Pen(focused ? Theme.Accent : hover ? Theme.BorderHover : Theme.Border, focused ? 2f : 1f)) g.DrawPath(pen, p);
            }

            // The glyph is drawn in the accent text colour while editing and muted otherwise; the
            // eye shows EyeOff while the password is revealed.
            Ui.DrawGlyph(g, icon, new RectangleF(16, (Height - 18) / 2f, 18, 18), focused ? Theme.AccentText : Theme.Muted, Theme.Field, 1.6f);
            if (secret) Ui.DrawGlyph(g, reveal ? Glyph.EyeOff : Glyph.Eye,
                new RectangleF(Width - 36, (Height - 16) / 2f, 20, 16), eyeHover ? Theme.Text : Theme.Muted, Theme.Field, 1.6f);
        }
    }

    // An auto-growing notice banner: icon plus wrapped message. Height
    // tracks the message; spinning state animates while Show reports a
    // load. Owning forms are expected to resize around this control.
    internal sealed class StatusBanner : PaintControl {
        /// <summary>
        /// tone picks the colours and the glyph; angle is the spinner rotation in degrees.
        /// </summary>
        private Tone tone;
        private string message = "";
        private float angle;
        /// <summary>
        /// Each 30 ms tick advances the spinner by 20 degrees, so a full turn takes 18 ticks, about
        /// 540 ms.
        /// </summary>
        private readonly Timer spin = new Timer { Interval = 30 };

        internal StatusBanner() {
            Font = Ui.Font(9.5f, FontStyle.Regular);
            Height = 52;
            // The banner starts hidden and appears only once Show receives non-empty text.
            Visible = false;
            spin.Tick += (s, e) => { angle = (angle + 20) % 360; Invalidate(); };
        }

        /// <summary>
        /// Null or empty text hides the banner and stops the spinner. Height is recomputed only
        /// while the banner is visible and uses the current Width, so the width must already be set
        /// (ModernDialog.Done does this).
        /// </summary>
        internal void Show(Tone tone, string text) {
            this.tone = tone;
            message = text ?? "";
            // Changing Visible and Height raises VisibleChanged and SizeChanged, which
            // ModernDialog listens to in order to refit the window.
            Visible = message.Length > 0;
            if (Visible) Height = PreferredHeight(Width);
            if (tone == Tone.Loading && message.Length > 0) spin.Start(); else spin.Stop();
            // The message is also exposed as the accessible description.
            AccessibleDescription = message;
            Invalidate();
        }

        /// <summary>
        /// Showing Info with empty text is how the banner hides itself.
        /// </summary>
        internal void Clear() { Show(Tone.Info, ""); }

        /// <summary>
        /// The text column is the width minus 56 px (44 on the left, 12 on the right), never below
        /// 60. The height is the wrapped text height plus 26, clamped to the range 48–110. For
        /// example, 34 px of text gives 60, while one 17 px line gives 43, which is raised to 48.
        /// </summary>
        internal int PreferredHeight(int width) {
            int textWidth = Math.Max(60, width - 56);
            int h = TextRenderer.MeasureText(message, Font, new Size(textWidth, 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
            return Math.Max(48, Math.Min(110, h + 26));
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            // With no message, only the background is cleared.
            if (message.Length == 0) return;
            Ui.Quality(g);

            Color fore = Theme.ToneFore(tone);
            Color back = Theme.ToneBack(tone);
            using (GraphicsPath p = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10f)) {
                using (SolidBrush b = new SolidBrush(back)) g.FillPath(b, p);
                // The outline uses the foreground colour at alpha 90, so it reads lighter than the
                // text.
                using (Pen pen = new Pen(Color.FromArgb(90, fore))) g.DrawPath(pen, p);
            }

            // The glyph is fixed at the top left rather than centred, so it stays beside the first
            // line of taller messages.
            RectangleF glyphRect = new RectangleF(14, 14, 18, 18);
            if (tone == Tone.Loading) {
                Ui.Spinner(g, glyphRect, angle, fore, 2.2f);
            } else {
                using (SolidBrush b = new SolidBrush(fore)) g.FillEllipse(b, glyphRect);
                using (Pen pen = new Pen(back, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
                    // Glyphs are cut out of the filled disk in the back colour: a check mark for
                    // Success, a bar with a dot above for Info, and a bar with a dot below for
                    // every other tone except Loading.
                    if (tone == Tone.Success) {
                        g.DrawLines(pen, new PointF[] { new PointF(18.5f, 24.2f), new PointF(21.5f, 27f), new PointF(27, 20.5f) });
                    } else if (tone == Tone.Info) {
                        g.DrawLine(pen, 23, 21.5f, 23, 28);
                        using (SolidBrush dot = new SolidBrush(back)) g.FillEllipse(dot, 21.9f, 17.2f, 2.3f, 2.3f);
                    } else {
                        g.DrawLine(pen, 23, 18.5f, 23, 24.5f);
                        using (SolidBrush dot = new SolidBrush(back)) g.FillEllipse(dot, 21.9f, 26.2f, 2.3f, 2.3f);
                    }
                }
            }

            // Text starts at x 44 with 8 px vertical insets; EndEllipsis trims any message taller
            // than the 110 px cap allows.
            Rectangle textRect = new Rectangle(44, 8, Width - 44 - 12, Height - 16);
            TextRenderer.DrawText(g, message, Font, textRect, fore,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }

        protected override void Dispose(bool disposing) {
            // The timer is disposed together with the control, which stops any further ticks.
            if (disposing) spin.Dispose();
            base.Dispose(disposing);
        }
    }

    // A rounded dropdown: leading glyph, selected text, chevron. Clicking
    // opens a borderless list below the control; keyboard Up/Down steps
    // the selection. Items are displayed through ToString.
    internal sealed class ModernSelect : PaintControl {
        /// <summary>
        /// One row height is shared by the list item height and the popup size calculation.
        /// </summary>
        private const int RowHeight = 36;

        /// <summary>
        /// Items may be any objects; both the field and the list display them through ToString.
        /// </summary>
        private readonly System.Collections.Generic.List<object> items = new System.Collections.Generic.List<object>();
        private readonly Glyph icon;
        /// <summary>
        /// An index of -1 means there are no items; the first Add selects item 0 without raising
        /// SelectedChanged.
        /// </summary>
        private int index = -1;
        private bool hover;
        /// <summary>
        /// drop holds the current popup, which is rebuilt on every open.
        /// </summary>
        private ToolStripDropDown drop;

        internal event EventHandler SelectedChanged;

        internal ModernSelect(Glyph icon) {
            this.icon = icon;
            Height = 46;
            Font = Ui.Font(10.5f, FontStyle.Regular);
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }

        /// <summary>
        /// Selected is null only while the list is empty.
        /// </summary>
        internal object Selected { get { return index < 0 ? null : items[index]; } }
        internal int Count { get { return items.Count; } }

        internal void Add(object item) {
            items.Add(item);
            if (index < 0) { index = 0; Invalidate(); }
        }

        /// <summary>
        /// Out-of-range indexes are ignored. The control always repaints, but raises
        /// SelectedChanged only when the index actually changes.
        /// </summary>
        private void Choose(int i) {
            if (i < 0 || i >= items.Count) return;
            bool changed = i != index;
            index = i;
            Invalidate();
            if (changed && SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        /// <summary>
        /// A click takes focus first, so the focus border is already set when the popup opens.
        /// </summary>
        protected override void OnClick(EventArgs e) { Focus(); Open(); base.OnClick(e); }

        protected override bool IsInputKey(Keys keyData) {
            return keyData == Keys.Down || keyData == Keys.Up || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            // Up and Down are clamped at the ends. With no items, Down computes Choose(-1) and Up
            // computes Choose(0); Choose rejects both, so nothing happens.
            if (e.KeyCode == Keys.Down) { Choose(Math.Min(items.Count - 1, index + 1)); e.Handled = true; }
            else if (e.KeyCode == Keys.Up) { Choose(Math.Max(0, index - 1)); e.Handled = true; }
            else if (e.KeyCode == Keys.Space) { Open(); e.Handled = true; }
            base.OnKeyDown(e);
        }

        private void Open() {
            // Open refuses when the list is empty, the control is disabled, or a popup is already
            // showing. A previous hidden popup is disposed before the new one is built.
            if (items.Count == 0 || !Enabled || (drop != null && drop.Visible)) return;
            if (drop != null) { drop.Dispose(); drop = null; }

            // The list matches the control's width and shows at most 6 rows plus 2 px. For
            // example, 10 items give a list 218 px high that scrolls.
            ListBox list = new ListBox {
                BorderStyle = BorderStyle.None,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = RowHeight,
                IntegralHeight = false,
                BackColor = Theme.Field,
                ForeColor = Theme.Text,
                Font = Font,
                Size = new Size(Width, Math.Min(items.Count, 6) * RowHeight + 2)
            };
            foreach (object it in items) list.Items.Add(it);
            // Pre-selecting the committed item highlights it when the popup opens.
            list.SelectedIndex = index;
            // The list's SelectedIndex follows the pointer and only chooses the Hover background.
            // The committed index is shown separately by drawing that row's text in AccentText.
            list.DrawItem += (s, e) => {
                if (e.Index < 0) return;
                bool sel = (e.State & DrawItemState.Selected) != 0;
                using (SolidBrush b = new SolidBrush(sel ? Theme.Hover : Theme.Field)) e.Graphics.FillRectangle(b, e.Bounds);
                Rectangle r = new Rectangle(e.Bounds.X + 14, e.Bounds.Y, e.Bounds.Width - 24, e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, list.Items[e.Index].ToString(), Font, r,
                    e.Index == index ? Theme.AccentText : Theme.Text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            };
            // The host has no margin or padding and takes the list's size, so the popup fits the
            // list exactly.
            ToolStripControlHost host = new ToolStripControlHost(list) {
                Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = list.Size
            };
            EscapableDropDown menu = new EscapableDropDown { Padding = Padding.Empty, DropShadowEnabled = false, BackColor = Theme.Field };
            drop = menu;
            menu.Items.Add(host);
            // Pointer movement only moves the highlight; the control's choice changes on mouse-up.
            list.MouseMove += (s, e) => {
                int h = list.IndexFromPoint(e.Location);
                if (h >= 0 && h != list.SelectedIndex) list.SelectedIndex = h;
            };
            // Mouse-up commits the row under the pointer, if there is one, and then closes the
            // popup whether or not a row was hit.
            list.MouseUp += (s, e) => {
                int i = list.IndexFromPoint(e.Location);
                if (i >= 0) Choose(i);
                menu.Close();
                // Mono's Close only hides the list and keeps the keyboard captured; its Escape dismiss releases it.
                menu.Escape();
            };
            // Repainting after close drops the open-state accent border.
            menu.Closed += (s, e) => Invalidate();
            // The popup opens 4 px below the control's bottom edge, aligned to its left edge.
            menu.Show(this, new Point(0, Height + 4));
        }

        /// <summary>
        /// Exposes the protected ProcessDialogKey so an Escape key press can be sent to the popup
        /// from outside.
        /// </summary>
        private sealed class EscapableDropDown : ToolStripDropDown {
            internal void Escape() { ProcessDialogKey(Keys.Escape); }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            Ui.Quality(g);

            bool open = drop != null && drop.Visible;
            // An open popup forces the focused look even without a keyboard focus cue.
            bool focused = Focused && ShowFocusCues || open;
            RectangleF fieldRect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath p = Ui.Round(fieldRect, 10f)) {
                using (SolidBrush b = new SolidBrush(Theme.Field)) g.FillPath(b, p);
                using (Pen pen = new Pen(focused ? Theme.Accent : hover ? Theme.BorderHover : Theme.Border, focused ? 2f : 1f)) g.DrawPath(pen, p);
            }

            Ui.DrawGlyph(g, icon, new RectangleF(16, (Height - 18) / 2f, 18, 18), focused ? Theme.AccentText : Theme.Muted, Theme.Field, 1.6f);
            string text = Selected == null ? "" : Selected.ToString();
            // The text column runs from x 46 to 44 px short of the right edge, leaving room for
            // the chevron.
            TextRenderer.DrawText(g, text, Font, new Rectangle(46, 0, Width - 46 - 44, Height), Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // The chevron is 12 px wide, centred on Width - 25, and sits just around the vertical
            // middle.
            using (Pen pen = new Pen(Theme.Muted, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
                g.DrawLines(pen, new PointF[] {
                    new PointF(Width - 31, Height / 2f - 2.5f),
                    new PointF(Width - 25, Height / 2f + 3),
                    new PointF(Width - 19, Height / 2f - 2.5f)
                });
            }
        }

        protected override void Dispose(bool disposing) {
            // The popup is not a child control, so it is disposed explicitly here.
            if (disposing && drop != null) { drop.Dispose(); drop = null; }
            base.Dispose(disposing);
        }
    }

    // Shared base for the account dialogs: rounded borderless window,
    // shared title bar, heading, and notice banner. Escape cancels and
    // Enter submits unless a button, link, or dropdown has focus.
    internal abstract class ModernDialog : Form {
        /// <summary>
        /// Gutter is the left margin; widths use ClientSize.Width - 64, leaving a gutter on both
        /// sides.
        /// </summary>
        protected const int Gutter = 32;
        /// <summary>
        /// Subclasses set busy while a request runs; it blocks Enter from calling Submit again.
        /// </summary>
        protected bool busy;
        protected readonly StatusBanner banner = new StatusBanner();
        private readonly TitleBar titleBar;
        private Label subtitle;
        /// <summary>
        /// A contentBottom of 0 means Done has not been called yet, and Relayout does nothing until
        /// it is.
        /// </summary>
        private int contentBottom;
        /// <summary>
        /// softCorners is true when Native.RoundCorners returned false; the window is then clipped
        /// with a region instead.
        /// </summary>
        private bool softCorners;

        protected ModernDialog(string caption, int clientWidth) {
            Text = "SELSABEX " + caption;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            // The height of 200 is provisional; Done and Relayout replace it.
            ClientSize = new Size(clientWidth, 200);

            Icon appIcon = null;
            // If icon extraction fails, the failure is swallowed and the title bar receives a null
            // icon.
            try { appIcon = Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            titleBar = new TitleBar(appIcon, caption, true);
            titleBar.SetBounds(1, 1, clientWidth - 2, 44);
            // The close button goes through Dismiss, so the dialog result is Cancel.
            titleBar.CloseButton.Click += (s, e) => Dismiss();
            Controls.Add(titleBar);

            Controls.Add(banner);
            // Any change in the banner's size or visibility refits the window height.
            banner.SizeChanged += (s, e) => Relayout();
            banner.VisibleChanged += (s, e) => Relayout();
        }

        // Called after the form has closed; dialogs override it to clear
        // any secrets they hold.
        protected virtual void Wipe() { }

        /// <summary>
        /// DialogResult is set before Close, so ShowDialog returns Cancel.
        /// </summary>
        protected void Dismiss() { DialogResult = DialogResult.Cancel; Close(); }

        // Adds the dialog heading at the top; returns the y where the
        // field stack should start.
        protected int Header(string title, string sub) {
            // The heading sits at y 62, below the 44 px title bar.
            Label t = new Label { Text = title, AutoSize = false, Font = Ui.Font(20f, FontStyle.Bold), ForeColor = Theme.Text, BackColor = Theme.Bg };
            t.SetBounds(28, 62, ClientSize.Width - 64 + 4, 36);
            subtitle = new Label { Text = sub, AutoSize = false, Font = Ui.Font(9.5f, FontStyle.Regular), ForeColor = Theme.Muted, BackColor = Theme.Bg };
            subtitle.SetBounds(Gutter, 100, ClientSize.Width - 64, 22);
            Controls.Add(t);
            Controls.Add(subtitle);
            // The fixed 140 leaves an 18 px gap below the subtitle, which ends at y 122.
            return 140;
        }

        /// <summary>
        /// Does nothing if Header has not been called.
        /// </summary>
        protected void SetSubtitle(string text) { if (subtitle != null) subtitle.Text = text; }

        protected Label Caption(string text, int x, int y, int width) {
            Label l = new Label { Text = text, AutoSize = false, Font = Ui.Font(9f, FontStyle.Bold), ForeColor = Theme.Text, BackColor = Theme.Bg };
            l.SetBounds(x, y, width, 20);
            Controls.Add(l);
            return l;
        }

        // Call once when the control layout is complete; fits the window
        // height to the banner area.
        protected void Done(int bottom) {
            // The banner width is set first, so later Show calls measure the banner's height
            // against its final width.
            contentBottom = bottom;
            banner.Width = ClientSize.Width - 64;
            Relayout();
        }

        /// <summary>
        /// Without a banner, the client height is contentBottom + 28. With one, the banner goes 16
        /// px below the content and the window ends 28 px below the banner. For example,
        /// contentBottom 400 and a 60 px banner give a banner at y 416 and a client height of 504.
        /// </summary>
        private void Relayout() {
            if (contentBottom == 0) return;
            int wanted = contentBottom + 28;
            if (banner.Visible) {
                banner.SetBounds(Gutter, contentBottom + 16, ClientSize.Width - 64, banner.Height);
                wanted = banner.Bottom + 28;
            }
            // Resizing only when the height differs avoids needless SizeChanged handling and
            // region rebuilds.
            if (ClientSize.Height != wanted) ClientSize = new Size(ClientSize.Width, wanted);
        }

        protected void Notify(Tone tone, string text) {
            // The banner is left untouched once the form has been disposed.
            if (!IsDisposed) banner.Show(tone, text);
        }

        protected void ClearNotice() { Notify(Tone.Info, ""); }

        /// <summary>
        /// Shows the error, then moves focus into the offending field so it can be corrected.
        /// </summary>
        protected void Invalid(string message, ModernTextBox field) {
            Notify(Tone.Error, message);
            if (field != null) field.Focus();
        }

        // Shared failure presentation for account calls. ApiError and
        // InvalidOperationException carry an already-worded Vietnamese
        // message; anything else is a connection or bug class the user
        // cannot act on, so it gets generic wording (never the raw
        // exception text).
        protected void Fail(Exception ex, string suffix = "") {
            ApiError api = ex as ApiError;
            string message;
            Tone tone = Tone.Error;
            // A 429 status becomes a Warning whose text includes the server's RetrySeconds value.
            if (api != null && api.Status == 429) {
                tone = Tone.Warning;
                message = "Bạn thao tác quá nhanh. Hãy thử lại sau " + api.RetrySeconds + " giây.";
            } else if (api != null || ex is InvalidOperationException) {
                message = ex.Message;
            } else {
                // Without a suffix, the generic sentence carries its own closing words; with one,
                // it ends at a period and the suffix follows.
                message = "Không thể kết nối máy chủ. Hãy kiểm tra mạng" + (suffix.Length > 0 ? "." : " rồi thử lại.");
            }
            // The suffix is joined to the message with a single space.
            Notify(tone, suffix.Length > 0 ? message + " " + suffix : message);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Escape closes the dialog from any control, even while busy.
            if (keyData == Keys.Escape) { Dismiss(); return true; }
            if (keyData == Keys.Enter) {
                // Buttons, links and the dropdown receive Enter themselves. Anywhere else, Enter
                // calls Submit unless busy, and the key is consumed either way.
                if (ActiveControl is ModernButton || ActiveControl is LinkText || ActiveControl is ModernSelect) return base.ProcessCmdKey(ref msg, keyData);
                if (!busy) Submit();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected abstract void Submit();

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // The result of Native.RoundCorners is stored; if it returns false, the window falls
            // back to clipping with a region.
            softCorners = !Native.RoundCorners(Handle);
            RoundRegion();
        }

        /// <summary>
        /// The region is rebuilt on every resize because it is fixed to the old size.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); RoundRegion(); }

        private void RoundRegion() {
            // Nothing is done when native rounding worked or while the width is still zero.
            if (!softCorners || Width == 0) return;
            using (GraphicsPath p = Ui.Round(new RectangleF(0, 0, Width, Height), 12f)) Region = new Region(p);
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Ui.Quality(e.Graphics);
            // The border radius is 12 when a region clips the window, matching the region's
            // corners, and 8 otherwise.
            using (GraphicsPath p = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), softCorners ? 12 : 8))
            using (Pen pen = new Pen(Theme.Border)) {
                e.Graphics.DrawPath(pen, p);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            // Wipe runs before the base call, so secrets are cleared before any FormClosed
            // subscribers run.
            Wipe();
            base.OnFormClosed(e);
        }
    }
}
