// Stand-in for the Lormevia.Controls.ColorPicker library (the maker's own colour split button),
// with the members MiteFen's Settings and MapColours windows use. The button shows its colour as
// an image; its drop-down offers a palette, "No colour" (Color.Empty) and "More colours..." (a
// ColorDialog, Window).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lormevia.Controls.ColorPicker
{
    public class ColorSelectedArg : EventArgs
    {
        public ColorSelectedArg(Color color)
        {
            Color = color;
        }

        public Color Color { get; private set; }
    }

    /// <summary>
    /// The tool strip that holds a colour button, drawn without the grip and the border line.
    /// </summary>
    public class CustomToolStrip : ToolStrip
    {
        public CustomToolStrip()
        {
            GripStyle = ToolStripGripStyle.Hidden;
            RenderMode = ToolStripRenderMode.System;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (var brush = new SolidBrush(BackColor))
                e.Graphics.FillRectangle(brush, ClientRectangle);
        }
    }

    public class CustomToolStripSplitButton : ToolStripSplitButton
    {
        private static readonly Color[] Palette = new Color[] {
            Color.FromArgb(255, 153, 255), Color.FromArgb(153, 255, 204), Color.FromArgb(102, 204, 255), Color.FromArgb(255, 255, 153),
            Color.FromArgb(255, 204, 153), Color.FromArgb(204, 153, 255), Color.FromArgb(153, 204, 255), Color.FromArgb(204, 255, 204),
            Color.Red, Color.Orange, Color.Yellow, Color.Lime,
            Color.Cyan, Color.Blue, Color.Magenta, Color.Silver };

        private Color _color = Color.Empty;
        private int _imageWidth = 16;
        private int _imageHeight = 16;

        public CustomToolStripSplitButton()
        {
            Window = new ColorDialog { AnyColor = true, FullOpen = true };
            if (DropDown is ToolStripDropDownMenu menu) menu.ShowImageMargin = false;
            var palette = new PaletteControl(Palette);
            palette.Picked += (s, c) => { DropDown.Close(); Select(c); };
            DropDownItems.Add(new ToolStripControlHost(palette) { AutoSize = false, Size = palette.Size, Margin = Padding.Empty });
            DropDownItems.Add(new ToolStripSeparator());
            DropDownItems.Add("No colour", null, (s, e) => Select(Color.Empty));
            DropDownItems.Add("More colours...", null, (s, e) => ShowWindow());
            UpdateImage();
        }

        /// <summary>
        /// Raised when the user picks a colour, after Color has taken it.
        /// </summary>
        public event EventHandler<ColorSelectedArg> ColorSelected;

        /// <summary>
        /// The colour dialog behind "More colours...", which keeps the custom colours.
        /// </summary>
        public ColorDialog Window { get; private set; }

        public Color Color
        {
            get { return _color; }
            set { _color = value; UpdateImage(); }
        }

        public int ImageWidth
        {
            get { return _imageWidth; }
            set { _imageWidth = Math.Max(1, value); UpdateImage(); }
        }

        public int ImageHeight
        {
            get { return _imageHeight; }
            set { _imageHeight = Math.Max(1, value); UpdateImage(); }
        }

        protected override void OnButtonClick(EventArgs e)
        {
            base.OnButtonClick(e);
            ShowDropDown();
        }

        private void ShowWindow()
        {
            if (!_color.IsEmpty) Window.Color = _color;
            Form form = Owner?.FindForm();
            DialogResult result = form != null ? Window.ShowDialog(form) : Window.ShowDialog();
            if (result == DialogResult.OK)
                Select(Window.Color);
        }

        private void Select(Color color)
        {
            Color = color;
            ColorSelected?.Invoke(this, new ColorSelectedArg(color));
        }

        /// <summary>
        /// Draws the colour as a framed swatch; an empty colour is the frame alone.
        /// </summary>
        private void UpdateImage()
        {
            var image = new Bitmap(_imageWidth, _imageHeight);
            using (var g = Graphics.FromImage(image))
            {
                if (!_color.IsEmpty)
                    using (var brush = new SolidBrush(_color))
                        g.FillRectangle(brush, 0, 0, _imageWidth, _imageHeight);
                g.DrawRectangle(Pens.Gray, 0, 0, _imageWidth - 1, _imageHeight - 1);
            }
            Image old = Image;
            Image = image;
            old?.Dispose();
        }

        /// <summary>
        /// A grid of colour swatches; a click picks one.
        /// </summary>
        private class PaletteControl : Control
        {
            private const int Cell = 18;
            private const int Columns = 4;
            private readonly Color[] _colors;

            public event EventHandler<Color> Picked;

            public PaletteControl(Color[] colors)
            {
                _colors = colors;
                DoubleBuffered = true;
                Size = new Size(Columns * Cell + 4, (colors.Length + Columns - 1) / Columns * Cell + 4);
            }

            private Rectangle CellBounds(int i)
            {
                return new Rectangle(2 + i % Columns * Cell + 1, 2 + i / Columns * Cell + 1, Cell - 2, Cell - 2);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                for (int i = 0; i < _colors.Length; i++)
                {
                    Rectangle r = CellBounds(i);
                    using (var brush = new SolidBrush(_colors[i]))
                        e.Graphics.FillRectangle(brush, r);
                    e.Graphics.DrawRectangle(Pens.Gray, r);
                }
            }

            protected override void OnMouseClick(MouseEventArgs e)
            {
                base.OnMouseClick(e);
                for (int i = 0; i < _colors.Length; i++)
                    if (CellBounds(i).Contains(e.Location))
                    {
                        Picked?.Invoke(this, _colors[i]);
                        return;
                    }
            }
        }
    }
}
