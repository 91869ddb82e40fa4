/*
 * Holds the shared dark palette and factory methods that build themed controls, together with the
 * images, the tray menu renderer and the tray's code display that use it. Forms call ApplyForm and
 * then build their controls through the Create methods, so colours come from one place.
 * DarkToolStripRenderer passes a custom colour table to the professional renderer. TotpTrayControl
 * keeps the last text and remaining fraction it was given and redraws from them on each paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VeltaNex.Core
{
    /// <summary>
    /// The dark look shared by every window.
    /// </summary>
    internal static class UiTheme
    {
        public static readonly Color Background = Color.FromArgb(17, 21, 28);
        public static readonly Color Panel = Color.FromArgb(27, 32, 42);
        public static readonly Color Border = Color.FromArgb(48, 56, 70);
        public static readonly Color Primary = Color.FromArgb(37, 128, 235);
        public static readonly Color Success = Color.FromArgb(46, 204, 113);
        public static readonly Color Warning = Color.FromArgb(241, 176, 45);
        public static readonly Color Danger = Color.FromArgb(232, 72, 85);
        public static readonly Color Muted = Color.FromArgb(142, 152, 168);

        public static void ApplyForm(Form form)
        {
            form.BackColor = Background;
            form.ForeColor = Color.White;
            // Font and ForeColor are ambient in WinForms, so child controls that do not set their
            // own inherit these from the form.
            form.Font = new Font("Segoe UI", 10F);
            form.Icon = Branding.GetAppIcon();
        }

        public static Label CreateLabel(string text, Color? color = null)
        {
            // A transparent background lets the card or form colour show behind the label. A null
            // color gives white.
            return new Label { Text = text, AutoSize = true, ForeColor = color ?? Color.White, BackColor = Color.Transparent };
        }

        public static Label CreateSectionLabel(string text)
        {
            // Upper-cases with the invariant culture, so the result does not depend on the user's
            // locale.
            Label label = CreateLabel(text.ToUpperInvariant(), Muted);
            label.Font = new Font("Segoe UI Semibold", 8.5F, FontStyle.Bold);
            return label;
        }

        public static Panel CreateCard()
        {
            return new Panel { BackColor = Panel, BorderStyle = BorderStyle.FixedSingle };
        }

        public static Button CreateButton(string text, bool primary = false)
        {
            Button button = new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Primary : Panel,
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            // Flat buttons draw FlatAppearance's border. Primary buttons get a border matching
            // their fill, and other buttons get the theme border.
            button.FlatAppearance.BorderColor = primary ? Primary : Border;
            return button;
        }

        public static TextBox CreateTextBox()
        {
            return new TextBox { BackColor = Background, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        }

        public static RadioButton CreateRadioButton(string text)
        {
            return new RadioButton { Text = text, AutoSize = true, ForeColor = Color.White, BackColor = Color.Transparent };
        }

        public static CheckBox CreateCheckBox(string text)
        {
            return new CheckBox { Text = text, AutoSize = true, ForeColor = Color.White, BackColor = Color.Transparent };
        }
    }

    /// <summary>
    /// Images of the product. There is no artwork yet: the logo is a blank placeholder and the icon
    /// is the stock application icon.
    /// </summary>
    internal static class Branding
    {
        public static Bitmap CreateStatusDot(Color color)
        {
            // A new 16 by 16 bitmap on each call, with a 10-pixel dot offset 3 pixels from each
            // edge, leaving a transparent margin.
            Bitmap bitmap = new Bitmap(16, 16);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (SolidBrush brush = new SolidBrush(color))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.FillEllipse(brush, 3, 3, 10, 10);
            }
            return bitmap;
        }

        public static Image LoadLogo()
        {
            return new Bitmap(64, 64);
        }

        public static Icon GetAppIcon()
        {
            return SystemIcons.Application;
        }
    }

    /// <summary>
    /// Paints the tray menu in the theme's colours.
    /// </summary>
    internal sealed class DarkToolStripRenderer : ToolStripProfessionalRenderer
    {
        public DarkToolStripRenderer() : base(new DarkColorTable())
        {
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Sets the text colour before the base renderer draws. Disabled items show in Muted,
            // and enabled items keep their own ForeColor.
            e.TextColor = e.Item.Enabled ? e.Item.ForeColor : UiTheme.Muted;
            base.OnRenderItemText(e);
        }

        /// <summary>
        /// Only the members overridden here change; every other ProfessionalColorTable colour keeps
        /// its default.
        /// </summary>
        private sealed class DarkColorTable : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return UiTheme.Panel; } }
            public override Color ImageMarginGradientBegin { get { return UiTheme.Panel; } }
            public override Color ImageMarginGradientMiddle { get { return UiTheme.Panel; } }
            public override Color ImageMarginGradientEnd { get { return UiTheme.Panel; } }
            public override Color MenuBorder { get { return UiTheme.Border; } }
            public override Color MenuItemBorder { get { return UiTheme.Primary; } }
            public override Color MenuItemSelected { get { return UiTheme.Border; } }
            public override Color SeparatorDark { get { return UiTheme.Border; } }
            public override Color SeparatorLight { get { return UiTheme.Panel; } }
        }
    }

    /// <summary>
    /// The tray menu's 2FA block: the code and a bar of the time it has left, or a short text when
    /// no code is available.
    /// </summary>
    internal sealed class TotpTrayControl : Control
    {
        private string _code = String.Empty;
        private double _remaining;

        public TotpTrayControl()
        {
            // Double buffering keeps the text and bar from flickering when Invalidate triggers a
            // repaint.
            DoubleBuffered = true;
            BackColor = UiTheme.Panel;
            ForeColor = Color.White;
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI", 17F, FontStyle.Bold);
        }

        public void SetCode(string formattedCode, int secondsRemaining, int period)
        {
            _code = formattedCode;
            // The fraction of the period left, clamped to 0..1. For example, 12 seconds of a
            // 30-second period gives 0.4, and a count larger than the period gives 1.
            _remaining = Math.Max(0, Math.Min(1, secondsRemaining / (double)period));
            ForeColor = Color.White;
            Invalidate();
        }

        public void SetUnavailable(string text)
        {
            _code = text;
            _remaining = 0;
            // Unavailable text is drawn muted above an empty bar.
            ForeColor = UiTheme.Muted;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Painting only reads the fields set by SetCode or SetUnavailable; it computes nothing
            // itself.
            TextRenderer.DrawText(e.Graphics, _code, Font, new Point(6, 2), ForeColor);
            using (SolidBrush track = new SolidBrush(UiTheme.Border))
            using (SolidBrush fill = new SolidBrush(UiTheme.Primary))
            {
                // Leaves a 6-pixel margin on each side. The bar is 3 pixels tall and sits 8 pixels
                // above the bottom edge. For a 200-pixel-wide control, width is 188, and a
                // fraction of 0.4 fills 75 pixels (75.2 rounded).
                int width = Width - 12;
                e.Graphics.FillRectangle(track, 6, Height - 8, width, 3);
                e.Graphics.FillRectangle(fill, 6, Height - 8, (int)Math.Round(width * _remaining), 3);
            }
        }
    }
}
