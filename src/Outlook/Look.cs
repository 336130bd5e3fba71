using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EvlaRio.Outlook
{
    /// <summary>The shared look of the dialogs: a header, a body of fields, a footer with the buttons.</summary>
    internal static class Look
    {
        public static readonly Color Brand = Color.FromArgb(0, 94, 184);
        public static readonly Color Ink = Color.FromArgb(40, 40, 40);

        public static void Dialog(Form form, string title, Bitmap icon)
        {
            form.Text = title;
            form.Icon = Icon.FromHandle(icon.GetHicon());
            form.BackColor = Color.White;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.AutoSize = true;
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        public static Label Note(string text, int width, Color color, Padding margin)
        {
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(width, 0), ForeColor = color, Margin = margin };
        }

        public static Label Status(int width) => Note(string.Empty, width, Ink, Padding.Empty);

        public static void Say(Label label, string text, bool error)
        {
            label.Text = text;
            label.ForeColor = error ? Color.Firebrick : Ink;
        }

        public static Button Primary(string text) => new Button { Text = text, AutoSize = true, BackColor = Brand, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };

        public static Button Plain(string text) => new Button { Text = text, AutoSize = true };

        /// <summary>A caption above the control, and a grey hint below it when one is given.</summary>
        public static Control Field(string caption, Control control, string hint = null)
        {
            return Flow(FlowDirection.TopDown, Padding.Empty, new Label { Text = caption, AutoSize = true }, control,
                hint == null ? null : Note(hint, control.Width, Color.Gray, Padding.Empty));
        }

        public static Control Header(string title, string text, Bitmap icon, int width)
        {
            Label caption = new Label { Text = title, AutoSize = true, ForeColor = Brand, Font = new Font(SystemFonts.DefaultFont.FontFamily, 12, FontStyle.Bold) };
            Control header = Flow(FlowDirection.LeftToRight, new Padding(16), new PictureBox { Image = icon, Size = icon.Size },
                Flow(FlowDirection.TopDown, Padding.Empty, caption, Note(text, width - icon.Width - 12, Ink, Padding.Empty)));
            header.BackColor = Color.AliceBlue;
            header.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            return header;
        }

        public static Control Body(params Control[] controls) => Flow(FlowDirection.TopDown, new Padding(16), controls);

        /// <summary>The buttons at the right, in the order given.</summary>
        public static Control Footer(Control left, params Button[] buttons)
        {
            Control footer = Flow(FlowDirection.RightToLeft, new Padding(16, 0, 16, 16), buttons.Reverse().Append(left).ToArray());
            footer.Anchor = AnchorStyles.Right;
            return footer;
        }

        public static void Compose(Form form, Control header, Control body, Control footer)
        {
            form.Controls.Add(new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Controls = { header, body, footer } });
        }

        private static Control Flow(FlowDirection direction, Padding padding, params Control[] controls)
        {
            Control flow = new FlowLayoutPanel { AutoSize = true, FlowDirection = direction, WrapContents = false, Padding = padding };
            flow.Controls.AddRange(controls.Where(c => c != null).ToArray());
            return flow;
        }
    }

    /// <summary>Placeholder pictures: a filled circle.</summary>
    internal static class Icons
    {
        public static Bitmap People(int size) => Circle(size, Look.Brand);

        public static Bitmap Sync(int size) => Circle(size, Color.SeaGreen);

        private static Bitmap Circle(int size, Color color)
        {
            Bitmap bitmap = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(bitmap))
                g.FillEllipse(new SolidBrush(color), 0, 0, size - 1, size - 1);
            return bitmap;
        }
    }
}
