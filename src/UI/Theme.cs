/*
 * The one dark palette, the fonts and the small control factories that MainForm builds its window
 * from. Backgrounds are slate shades from the window (darkest) to the inputs, text runs from light
 * to muted slate, and the accents fill the action buttons and color the status text. The window
 * icon is drawn in code, since the project carries no resource file.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GhostUnpacker.UI
{
    public static class Theme
    {
        public static readonly Color BgWindow = Color.FromArgb(15, 20, 30);
        public static readonly Color BgPanel = Color.FromArgb(26, 33, 46);
        public static readonly Color BgCard = Color.FromArgb(30, 41, 59);
        public static readonly Color BgInput = Color.FromArgb(15, 23, 42);
        public static readonly Color TextPrimary = Color.FromArgb(241, 245, 249);
        public static readonly Color TextSecondary = Color.FromArgb(176, 188, 204);
        public static readonly Color TextMuted = Color.FromArgb(120, 136, 158);
        public static readonly Color AccentBlue = Color.FromArgb(37, 99, 235);
        public static readonly Color AccentAmber = Color.FromArgb(217, 119, 6);
        public static readonly Color AccentPurple = Color.FromArgb(124, 58, 237);
        public static readonly Color AccentEmerald = Color.FromArgb(16, 163, 112);
        public static readonly Color AccentRed = Color.FromArgb(220, 38, 38);
        public static readonly Color BorderSubtle = Color.FromArgb(51, 65, 85);

        public static readonly Font FontRegular = new Font("Segoe UI", 9F);
        public static readonly Font FontBold = new Font("Segoe UI", 9F, FontStyle.Bold);
        public static readonly Font FontSmall = new Font("Segoe UI", 8F);
        public static readonly Font FontTitle = new Font("Segoe UI", 14F, FontStyle.Bold);
        public static readonly Font FontHeading = new Font("Segoe UI", 10F, FontStyle.Bold);
        public static readonly Font FontMono = new Font(FontFamily.GenericMonospace, 9F);

        /// <summary>
        /// A blue rounded square with a white "G", 32 by 32 pixels.
        /// </summary>
        public static Icon CreateAppIcon()
        {
            using (Bitmap bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                using (GraphicsPath path = new GraphicsPath())
                using (SolidBrush fill = new SolidBrush(AccentBlue))
                using (Font font = new Font("Segoe UI", 15F, FontStyle.Bold, GraphicsUnit.Pixel))
                using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    path.AddArc(1, 1, 10, 10, 180, 90);
                    path.AddArc(21, 1, 10, 10, 270, 90);
                    path.AddArc(21, 21, 10, 10, 0, 90);
                    path.AddArc(1, 21, 10, 10, 90, 90);
                    path.CloseFigure();
                    g.FillPath(fill, path);
                    g.DrawString("G", font, Brushes.White, new RectangleF(0, 0, 32, 32), center);
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }

        public static Label CreateLabel(string text, Font font, Color color)
        {
            Label lbl = new Label();
            lbl.Text = text;
            lbl.Font = font;
            lbl.ForeColor = color;
            lbl.BackColor = Color.Transparent;
            lbl.AutoSize = true;
            return lbl;
        }

        public static Button CreateButton(string text, Color backColor, int width, int height)
        {
            Button b = new Button();
            b.Text = text;
            b.Size = new Size(width, height);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = backColor;
            b.ForeColor = Color.White;
            b.Font = FontBold;
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
            return b;
        }

        /// <summary>
        /// The neutral variant: card fill, a one-pixel subtle border and regular-weight text.
        /// </summary>
        public static Button CreateSecondaryButton(string text, int width, int height)
        {
            Button b = CreateButton(text, BgCard, width, height);
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = BorderSubtle;
            b.ForeColor = TextPrimary;
            b.Font = FontRegular;
            return b;
        }

        /// <summary>
        /// Read-only boxes keep the input colors, so the command previews and the system-info box
        /// read the same as editable ones.
        /// </summary>
        public static TextBox CreateTextBox(bool readOnly)
        {
            TextBox tb = new TextBox();
            tb.ReadOnly = readOnly;
            tb.BackColor = BgInput;
            tb.ForeColor = TextPrimary;
            tb.BorderStyle = BorderStyle.FixedSingle;
            return tb;
        }

        /// <summary>
        /// The card carries the window's font itself: a font inherited only once the card joins
        /// the window makes Mono re-anchor the card's children while the card is still at its
        /// first, narrow layout size, which leaves them too wide.
        /// </summary>
        public static Panel CreateCardPanel()
        {
            Panel panel = new Panel();
            panel.Font = FontRegular;
            panel.BackColor = BgCard;
            panel.Padding = new Padding(14, 12, 14, 12);
            return panel;
        }
    }
}
