/*
 * Keeps one colour per cell type in a static cache shared by all instances, loaded lazily from the
 * current user's settings key and written back on each change. The window holds one colour picker
 * per type; a selection flows through ColorSelected to the cache, the registry and
 * Map.ChangeColor. It places itself near the top right of its owner Excel window on load, and
 * again when moved under another Excel window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Lormevia.Controls.ColorPicker;
using Microsoft.Win32;

namespace MiteFen.Maps
{
    /// <summary>
    /// The modeless window that sets the formula map's colour for each cell type. A change
    /// recolours the maps shown and is kept in the registry.
    /// </summary>
    internal class MapColours : Form
    {
        /// <summary>
        /// Fallbacks for types with no stored value; Empty's default is Color.Empty, so empty cells
        /// stay uncoloured until a colour is picked.
        /// </summary>
        private static readonly Dictionary<CellType, Color> DefaultColors = new Dictionary<CellType, Color>
        {
            { CellType.Empty, Color.Empty },
            { CellType.Number, Color.FromArgb(204, 236, 255) },
            { CellType.Text, Color.FromArgb(255, 255, 153) },
            { CellType.UniqueFormula, Color.FromArgb(255, 153, 153) },
            { CellType.FormulaCopiedDown, Color.FromArgb(153, 255, 153) },
            { CellType.FormulaCopiedAcross, Color.FromArgb(255, 204, 153) },
            { CellType.FormulaCopiedDownAndAcross, Color.FromArgb(204, 153, 255) },
        };

        private static readonly Dictionary<CellType, string> Captions = new Dictionary<CellType, string>
        {
            { CellType.Empty, "Empty cells" },
            { CellType.Number, "Numbers" },
            { CellType.Text, "Text" },
            { CellType.UniqueFormula, "Unique formulas" },
            { CellType.FormulaCopiedDown, "Formulas copied down" },
            { CellType.FormulaCopiedAcross, "Formulas copied across" },
            { CellType.FormulaCopiedDownAndAcross, "Formulas copied down and across" },
        };

        /// <summary>
        /// Both the lazy load and every write take this lock, so a worker thread's read never meets
        /// a half-filled dictionary.
        /// </summary>
        private static readonly object ColorsLock = new object();
        /// <summary>
        /// Read from the registry on first use; the analyser asks for a colour per block, from a
        /// worker thread.
        /// </summary>
        private static Dictionary<CellType, Color> _colors;

        /// <summary>
        /// The Excel window this window is shown under.
        /// </summary>
        public IWin32Window OwnerWindow { get; private set; }

        /// <summary>
        /// The colour of a type's blocks; Color.Empty leaves them uncoloured.
        /// </summary>
        public static Color GetColor(CellType type)
        {
            lock (ColorsLock)
            {
                // Loaded once for all types, each from its own value named by RegistryName; a
                // missing or non-integer value falls back to DefaultColors.
                if (_colors == null)
                {
                    _colors = new Dictionary<CellType, Color>();
                    using (RegistryKey key = GL.RegistryKeySettings)
                        foreach (var kvp in DefaultColors)
                            _colors[kvp.Key] = key.GetColor(RegistryName(kvp.Key), kvp.Value);
                }
                // Every CellType member has a DefaultColors entry, so after loading any member is
                // found.
                return _colors[type];
            }
        }

        private static void SetColor(CellType type, Color color)
        {
            // Forces the lazy load first; without it _colors could still be null when written, or
            // a later load could replace the new colour.
            GetColor(type);
            lock (ColorsLock)
                _colors[type] = color;
            using (RegistryKey key = GL.RegistryKeySettings)
                key.SetColor(RegistryName(type), color);
        }

        private static string RegistryName(CellType type)
        {
            // For example CellType.FormulaCopiedDown is stored as MapColorFormulaCopiedDown;
            // renaming a member loses its saved colour.
            return "MapColor" + type;
        }

        public MapColours(Manager manager)
        {
            OwnerWindow = GL.ExcelWindow;

            SuspendLayout();
            Text = "Formula Map Colours";
            Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            // Manual, because PlaceAtOwnerWindow sets the bounds from the owner Excel window once
            // loaded.
            StartPosition = FormStartPosition.Manual;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var table = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(6),
                Location = new Point(0, 0),
            };
            // Enum order sets the rows: with two columns, each label fills the first cell and its
            // strip the second, so each type gets one row.
            foreach (CellType type in Enum.GetValues(typeof(CellType)))
            {
                // Tag carries the type back to ColorSelected; the starting colour comes from the
                // cache, loading it from the registry on first use.
                var picker = new CustomToolStripSplitButton
                {
                    Name = "_colorPicker" + type,
                    DisplayStyle = ToolStripItemDisplayStyle.Image,
                    ImageScaling = ToolStripItemImageScaling.None,
                    ImageWidth = 32,
                    ImageHeight = 16,
                    Color = GetColor(type),
                    Tag = type,
                };
                picker.ColorSelected += ColorSelected;
                var strip = new CustomToolStrip
                {
                    Dock = DockStyle.None,
                    BackColor = SystemColors.Control,
                    GripMargin = new Padding(0),
                    LayoutStyle = ToolStripLayoutStyle.Flow,
                    AutoSize = true,
                };
                strip.Items.Add(picker);
                table.Controls.Add(new Label { Text = Captions[type] + ":", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 12, 3) });
                table.Controls.Add(strip);
            }
            Controls.Add(table);
            ResumeLayout(true);
        }

        private void ColorSelected(object sender, ColorSelectedArg e)
        {
            // The sender is a picker made in the constructor, the only place ColorSelected is
            // attached, and its Tag holds its CellType.
            var type = (CellType)((CustomToolStripSplitButton)sender).Tag;
            SetColor(type, e.Color);
            Map.ChangeColor(type, e.Color);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            PlaceAtOwnerWindow();
        }

        /// <summary>
        /// Makes the active Excel window the owner and moves this window to its top right.
        /// </summary>
        public void MoveUnderExcelWindow()
        {
            OwnerWindow = GL.ExcelWindow;
            // GWL_HWNDPARENT changes the owner of the already created window, so it stays above
            // the newly active Excel window.
            WinAPI.SetWindowLong(Handle, WinAPI.GWLParameter.GWL_HWNDPARENT, OwnerWindow.Handle);
            PlaceAtOwnerWindow();
            WinAPI.SetForegroundWindow(Handle);
        }

        private void PlaceAtOwnerWindow()
        {
            Rectangle excelRect = WinAPI.GetWindowRectangle(OwnerWindow.Handle);
            // Width and Height are the auto-sized window's own; an Excel window with Right 1600
            // and Top 0 and a window 250 wide gives X 1330 and Y 120.
            Rectangle bounds = new Rectangle(excelRect.Right - Width - 20, excelRect.Top + 120, Width, Height);
            Helpers.FitOnScreen(ref bounds, excelRect);
            DesktopBounds = bounds;
        }
    }
}
