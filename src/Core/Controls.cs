using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace DrariNex {
    // Koyu temalı form tabanı; kontroller elle çizilir.
    abstract class PaintedForm : Form {
        protected readonly float scale;
        protected string hoverId, downId;
        protected const TextFormatFlags BaseFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

        protected abstract int Render(Graphics g, int width);
        protected readonly List<Hot> hots = new List<Hot>();

        protected PaintedForm() {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            KeyPreview = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f;
        }
        protected int S(float v) { return (int)Math.Round(v * scale); }
        protected virtual bool Draggable { get { return false; } }

        protected int Measure(int width) {
            using (var bmp = new Bitmap(Math.Max(1, width), 1))
            using (var g = Graphics.FromImage(bmp))
                return Render(g, width);
        }
        public Bitmap Snapshot() {
            var bmp = new Bitmap(ClientSize.Width, ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp)) Render(g, ClientSize.Width);
            return bmp;
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            Native.StyleWindow(Handle, Theme.Border, 2);
        }
        protected override void OnPaint(PaintEventArgs e) { Render(e.Graphics, ClientSize.Width); }

        Hot HitTest(Point p) {
            for (int i = hots.Count - 1; i >= 0; i--)
                if (hots[i].R.Contains(p)) return hots[i];
            return null;
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            var h = HitTest(e.Location);
            var id = h != null ? h.Id : null;
            if (id == hoverId) return;
            hoverId = id;
            Cursor = h != null ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            if (hoverId == null && downId == null) return;
            hoverId = downId = null; Invalidate();
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            var h = HitTest(e.Location);
            if (h == null && Draggable) {
                Native.ReleaseCapture();
                Native.SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
                return;
            }
            downId = h != null ? h.Id : null; Invalidate();
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            var h = HitTest(e.Location);
            var d = downId; downId = null; Invalidate();
            if (e.Button == MouseButtons.Left && h != null && h.Id == d) h.Click(h.R);
        }

        protected void AddHot(Rectangle r, string id, Action<Rectangle> click) { if (click != null) hots.Add(new Hot { R = r, Id = id, Click = click }); }
        protected bool IsHover(string id) { return id != null && hoverId == id; }
        protected bool IsDown(string id) { return id != null && downId == id; }

        protected sealed class Hot { public Rectangle R; public string Id; public Action<Rectangle> Click; }

        protected static void Txt(Graphics g, string t, Font f, Rectangle r, Color c, TextFormatFlags extra = TextFormatFlags.Default) {
            TextRenderer.DrawText(g, t ?? "", f, r, c, BaseFlags | extra);
        }
        protected static int Wrap(Graphics g, string t, Font f, Rectangle r, Color c) {
            var size = TextRenderer.MeasureText(g, t ?? "", f, new Size(r.Width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            TextRenderer.DrawText(g, t ?? "", f, new Rectangle(r.X, r.Y, r.Width, size.Height), c, TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            return size.Height;
        }
        protected static int TextWidth(Graphics g, string t, Font f) {
            return TextRenderer.MeasureText(g, t ?? "", f, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        protected void Btn(Graphics g, Rectangle r, string text, bool primary, string id, Action<Rectangle> click, bool enabled = true, bool danger = false) {
            bool hot = enabled && IsHover(id), down = enabled && IsDown(id);
            Color bg, fg;
            if (!enabled) { bg = Theme.Surface; fg = Theme.Faint; }
            else if (primary) {
                var baseC = danger ? Theme.Bad : Theme.Accent;
                bg = down ? Theme.Blend(baseC, Color.Black, .15f) : hot ? Theme.Blend(baseC, Color.White, .18f) : baseC;
                fg = Theme.AccentText;
            } else {
                bg = down ? Theme.Surface : hot ? Theme.Hover : Theme.Surface2;
                fg = Theme.Text;
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.FillRound(g, r, S(9), bg);
            if (primary && enabled) {
                var hint = g.TextRenderingHint;
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                using (var b = new SolidBrush(fg)) g.DrawString(text, Theme.FBodyBold, b, r, sf);
                g.TextRenderingHint = hint;
            } else {
                Txt(g, text, Theme.FBodyBold, r, fg, TextFormatFlags.HorizontalCenter);
            }
            if (enabled) AddHot(r, id, click);
        }

        protected void IconBtn(Graphics g, Rectangle r, string glyph, string id, Action<Rectangle> click) {
            bool hot = IsHover(id);
            if (hot) Theme.FillRound(g, r, S(7), Theme.Hover);
            Txt(g, glyph, Theme.FIcon, r, hot ? Theme.Text : Theme.Muted, TextFormatFlags.HorizontalCenter);
            AddHot(r, id, click);
        }
    }
}
