// Stand-in for Excel's main window: the ribbon's add-in buttons, the formula bar, the active sheet
// as a grid of values with their fills, and the sheet tabs. Selections go to the Excel stand-in
// (Selection, ActiveCell) and come back from it when the add-in selects; keys bound with OnKey run
// their macros.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ClosedXML.Excel;
using ExcelStub;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelWindow
{
    class MainForm : Form
    {
        private static readonly Dictionary<string, Keys> NamedKeys = new Dictionary<string, Keys>(StringComparer.OrdinalIgnoreCase)
        {
            { "BACKSPACE", Keys.Back }, { "BS", Keys.Back }, { "BKSP", Keys.Back }, { "BREAK", Keys.Pause },
            { "CAPSLOCK", Keys.Capital }, { "CLEAR", Keys.Clear }, { "DELETE", Keys.Delete }, { "DEL", Keys.Delete },
            { "DOWN", Keys.Down }, { "END", Keys.End }, { "ENTER", Keys.Return }, { "RETURN", Keys.Return },
            { "~", Keys.Return }, { "ESCAPE", Keys.Escape }, { "ESC", Keys.Escape }, { "HELP", Keys.Help },
            { "HOME", Keys.Home }, { "INSERT", Keys.Insert }, { "INS", Keys.Insert }, { "LEFT", Keys.Left },
            { "NUMLOCK", Keys.NumLock }, { "PGDN", Keys.Next }, { "PGUP", Keys.Prior }, { "RIGHT", Keys.Right },
            { "SCROLLLOCK", Keys.Scroll }, { "TAB", Keys.Tab }, { "UP", Keys.Up },
        };

        private readonly Excel.Application _app;
        private readonly string _addInPath;
        private readonly FlowLayoutPanel _ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        private readonly TextBox _nameBox = new TextBox { ReadOnly = true, Width = 90, Dock = DockStyle.Left };
        private readonly TextBox _formulaBox = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
        private readonly DataGridView _grid = new DataGridView();
        private readonly ToolStrip _tabs = new ToolStrip { Dock = DockStyle.Bottom, GripStyle = ToolStripGripStyle.Hidden };
        private readonly ToolTip _toolTip = new ToolTip();
        private readonly Dictionary<RibbonControl, Button> _buttons = new Dictionary<RibbonControl, Button>();
        // What the grid shows of each cell, read once after every change of the workbook.
        private readonly Dictionary<long, CellView> _cells = new Dictionary<long, CellView>();
        private AddInHost _host;
        private Excel.Worksheet _sheet;
        private string _tabsShown;
        private string _selectionShown;
        private bool _syncing;
        private int _refreshPending;
        // Excel's active cell stays where a Shift+click or a drag started.
        private DataGridViewCell _anchor;
        private DataGridViewCell _dragFrom;

        private class CellView
        {
            public string Text;
            public Color Fill;
            public bool Number;
        }

        public MainForm(Excel.Application app, string addInPath)
        {
            _app = app;
            _addInPath = addInPath;
            Text = "Excel";
            Size = new Size(1100, 720);

            _grid.Dock = DockStyle.Fill;
            _grid.VirtualMode = true;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid.MultiSelect = true;
            _grid.RowHeadersWidth = 56;
            _grid.BackgroundColor = SystemColors.Window;
            _grid.DefaultCellStyle.SelectionForeColor = Color.Black;
            _grid.CellValueNeeded += (s, e) => e.Value = CellAt(e.RowIndex + 1, e.ColumnIndex + 1).Text;
            _grid.CellFormatting += GridCellFormatting;
            _grid.SelectionChanged += GridSelectionChanged;
            _grid.CellMouseDown += GridCellMouseDown;
            _grid.CellMouseEnter += GridCellMouseEnter;
            _grid.MouseUp += (s, e) => _dragFrom = null;
            _grid.KeyDown += GridKeyDown;

            Panel formulaBar = new Panel { Dock = DockStyle.Top, Height = _formulaBox.PreferredHeight };
            formulaBar.Controls.Add(_formulaBox);
            formulaBar.Controls.Add(_nameBox);

            // Docked from the last added: tabs at the bottom, then the ribbon and the formula bar on top.
            Controls.Add(_grid);
            Controls.Add(formulaBar);
            Controls.Add(_ribbon);
            Controls.Add(_tabs);

            _app.Changed += (s, e) => QueueRefresh();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            _app.Hwnd = Handle.ToInt32();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            RefreshAll();
            LoadAddIn();
            _grid.Focus();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _host?.Close();
            base.OnFormClosed(e);
        }

        private void LoadAddIn()
        {
            try
            {
                _host = AddInHost.Load(_app, _addInPath);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "The add-in " + _addInPath + " could not be loaded:\n" + e.Message, "Excel",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            _host.ControlInvalidated += control => Post(() => UpdateButtons(control));
            foreach (RibbonControl control in _host.Controls)
            {
                if (control.Kind == "group")
                {
                    _ribbon.Controls.Add(new Label { Text = control.Label, AutoSize = true, Margin = new Padding(3, 9, 9, 3), Font = new Font(Font, FontStyle.Bold) });
                }
                else if (control.Kind == "button")
                {
                    Button button = new Button { AutoSize = true, FlatStyle = FlatStyle.System };
                    button.Click += (s, e) =>
                    {
                        _grid.Focus();
                        control.Click();
                    };
                    _buttons.Add(control, button);
                    _ribbon.Controls.Add(button);
                }
            }
            UpdateButtons(null);
        }

        // Reads again the label, tip and visibility of the control given and the buttons inside it,
        // or of every button.
        private void UpdateButtons(RibbonControl invalidated)
        {
            foreach (KeyValuePair<RibbonControl, Button> pair in _buttons)
            {
                RibbonControl control = pair.Key;
                while (invalidated != null && control != null && control != invalidated)
                {
                    control = control.Parent;
                }
                if (control == null)
                {
                    continue;
                }
                pair.Value.Text = pair.Key.Label;
                _toolTip.SetToolTip(pair.Value, pair.Key.Screentip);
                pair.Value.Visible = pair.Key.Visible;
            }
        }

        // The workbook changes from any thread, also while the add-in's worker threads run.
        private void QueueRefresh()
        {
            if (Interlocked.Exchange(ref _refreshPending, 1) == 0)
            {
                Post(RefreshAll);
            }
        }

        private void Post(Action action)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(action);
            }
        }

        private void RefreshAll()
        {
            Interlocked.Exchange(ref _refreshPending, 0);
            _cells.Clear();
            Excel.Workbook book = _app.ActiveWorkbook;
            Excel.Worksheet sheet = book == null ? null : book.ActiveSheet as Excel.Worksheet;
            if (sheet == null)
            {
                return;
            }
            Text = book.Name + " - Excel";
            List<Excel.Worksheet> visible = ((IEnumerable)book.Worksheets).Cast<Excel.Worksheet>()
                .Where(s => s.Visible == Excel.XlSheetVisibility.xlSheetVisible).ToList();
            string tabs = string.Join("\n", visible.Select(s => s.Name)) + "\n" + sheet.Name;
            if (tabs != _tabsShown)
            {
                _tabsShown = tabs;
                _tabs.Items.Clear();
                foreach (Excel.Worksheet s in visible)
                {
                    Excel.Worksheet tab = s;
                    _tabs.Items.Add(new ToolStripButton(s.Name, null, (o, e) => tab.Activate()) { Checked = s == sheet });
                }
            }
            if (sheet != _sheet)
            {
                _sheet = sheet;
                _selectionShown = null;
            }
            SizeGrid();
            ShowSelection();
            ShowFormula();
            _grid.Invalidate();
        }

        // Rows and columns past the used range and the active cell.
        private void SizeGrid()
        {
            Excel.Range used = _sheet.UsedRange;
            Excel.Range active = _sheet.ActiveCell;
            // The grid starts at 60 rows and 26 columns, grows to 20 rows and 5 columns past the
            // used range or the active cell, and never shrinks, whereas an Excel sheet always has
            // 1,048,576 rows and 16,384 columns.
            int rows = Math.Max(Math.Max(used.Row + used.Rows.Count - 1, active.Row) + 20, 60);
            int columns = Math.Max(Math.Max(used.Column + used.Columns.Count - 1, active.Column) + 5, 26);
            _syncing = true;
            try
            {
                if (_grid.ColumnCount < columns)
                {
                    for (int c = _grid.ColumnCount; c < columns; c++)
                    {
                        _grid.Columns.Add(new DataGridViewTextBoxColumn
                        {
                            HeaderText = ColumnName(c + 1),
                            SortMode = DataGridViewColumnSortMode.NotSortable,
                            Width = 80,
                        });
                    }
                }
                if (_grid.RowCount < rows)
                {
                    int first = _grid.RowCount;
                    _grid.RowCount = rows;
                    for (int r = first; r < rows; r++)
                    {
                        _grid.Rows[r].HeaderCell.Value = (r + 1).ToString();
                    }
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        private string SelectionKey()
        {
            return _sheet.Selection.get_Address(false, false) + "|" + _sheet.ActiveCell.get_Address(false, false);
        }

        // Shows Excel's selection in the grid when it differs from what the grid shows.
        private void ShowSelection()
        {
            string key = SelectionKey();
            if (key == _selectionShown)
            {
                return;
            }
            _selectionShown = key;
            _syncing = true;
            try
            {
                Excel.Range active = _sheet.ActiveCell;
                _grid.CurrentCell = _anchor = _grid[active.Column - 1, active.Row - 1];
                _grid.ClearSelection();
                foreach (Excel.Range area in _sheet.Selection.Areas)
                {
                    int lastRow = Math.Min(area.Row + area.Rows.Count - 1, _grid.RowCount);
                    int lastColumn = Math.Min(area.Column + area.Columns.Count - 1, _grid.ColumnCount);
                    for (int r = area.Row; r <= lastRow; r++)
                    {
                        for (int c = area.Column; c <= lastColumn; c++)
                        {
                            _grid[c - 1, r - 1].Selected = true;
                        }
                    }
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        private void ShowFormula()
        {
            Excel.Range cell = _sheet.ActiveCell;
            _nameBox.Text = cell.get_Address(false, false);
            object hasArray = cell.HasArray;
            _formulaBox.Text = hasArray is bool && (bool)hasArray ? "{" + cell.FormulaArray + "}" : Convert.ToString(cell.Formula);
        }

        // The user's selection goes to Excel: the selected cells as areas, the current cell active.
        private void GridSelectionChanged(object sender, EventArgs e)
        {
            if (_syncing || _sheet == null || _grid.SelectedCells.Count == 0)
            {
                return;
            }
            List<Tuple<int, int>> cells = _grid.SelectedCells.Cast<DataGridViewCell>()
                .Select(c => Tuple.Create(c.RowIndex + 1, c.ColumnIndex + 1)).ToList();
            _sheet.Range[AddressOf(cells)].Select();
            if ((ModifierKeys & Keys.Shift) == 0 || _anchor == null || !_anchor.Selected)
            {
                _anchor = _grid.CurrentCell;
            }
            if (_anchor != null && _anchor.Selected)
            {
                _sheet.Range[Address(_anchor.RowIndex + 1, _anchor.ColumnIndex + 1)].Activate();
            }
            _selectionShown = SelectionKey();
            ShowFormula();
        }

        // The grid of Mono selects no block by dragging: the block from the cell pressed to the
        // cell under the mouse is selected here.
        [DllImport("libX11.so.6")]
        private static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);

        // On a bare X server no window manager gives the keyboard back to this window when a
        // dialog closes, so a click in the grid takes it (without raising the window over the
        // add-in's windows), and the OnKey keys reach the grid again.
        private void TakeKeyboardFocus()
        {
            FieldInfo field = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11")?
                .GetField("DisplayHandle", BindingFlags.NonPublic | BindingFlags.Static);
            IntPtr display = field == null ? IntPtr.Zero : (IntPtr)field.GetValue(null);
            if (display != IntPtr.Zero)
            {
                XSetInputFocus(display, Handle, 2, IntPtr.Zero);
            }
            _grid.Focus();
        }

        private void GridCellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            TakeKeyboardFocus();
            bool plain = e.Button == MouseButtons.Left && (ModifierKeys & (Keys.Shift | Keys.Control)) == 0;
            _dragFrom = plain && e.RowIndex >= 0 && e.ColumnIndex >= 0 ? _grid[e.ColumnIndex, e.RowIndex] : null;
        }

        private void GridCellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            if (_dragFrom == null || MouseButtons != MouseButtons.Left || e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }
            _syncing = true;
            try
            {
                _grid.ClearSelection();
                for (int r = Math.Min(_dragFrom.RowIndex, e.RowIndex); r <= Math.Max(_dragFrom.RowIndex, e.RowIndex); r++)
                {
                    for (int c = Math.Min(_dragFrom.ColumnIndex, e.ColumnIndex); c <= Math.Max(_dragFrom.ColumnIndex, e.ColumnIndex); c++)
                    {
                        _grid[c, r].Selected = true;
                    }
                }
            }
            finally
            {
                _syncing = false;
            }
            GridSelectionChanged(sender, e);
        }

        private void GridKeyDown(object sender, KeyEventArgs e)
        {
            // The grid selects all its cells on Ctrl+A without raising SelectionChanged.
            if (e.Control && e.KeyCode == Keys.A)
            {
                BeginInvoke((Action)(() => GridSelectionChanged(sender, e)));
            }
            string macro;
            lock (_app.SyncRoot)
            {
                macro = _app.KeyBindings.Where(b => KeyMatches(b.Key, e)).Select(b => b.Value).FirstOrDefault();
            }
            if (macro == null)
            {
                return;
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
            try
            {
                _app.Run(macro);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Microsoft Excel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // OnKey syntax: ^ Ctrl, + Shift, % Alt, then a letter (upper case adds Shift), a digit, ~ or {NAME}.
        private static bool KeyMatches(string key, KeyEventArgs e)
        {
            bool ctrl = false, shift = false, alt = false;
            int i = 0;
            for (; i < key.Length - 1 && "^+%".IndexOf(key[i]) >= 0; i++)
            {
                ctrl |= key[i] == '^';
                shift |= key[i] == '+';
                alt |= key[i] == '%';
            }
            string name = key.Substring(i);
            if (name.Length > 2 && name.StartsWith("{") && name.EndsWith("}"))
            {
                name = name.Substring(1, name.Length - 2);
            }
            Keys code = Keys.None;
            if (name.Length == 1 && char.IsLetterOrDigit(name[0]) && name[0] < 128)
            {
                code = (Keys)char.ToUpperInvariant(name[0]);
                shift |= char.IsUpper(name[0]);
            }
            else if (!NamedKeys.TryGetValue(name, out code) && !Enum.TryParse(name, true, out code))
            {
                return false;
            }
            return e.KeyCode == code && e.Control == ctrl && e.Shift == shift && e.Alt == alt;
        }

        private void GridCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }
            CellView cell = CellAt(e.RowIndex + 1, e.ColumnIndex + 1);
            Color fill = cell.Fill.IsEmpty ? _grid.DefaultCellStyle.BackColor : cell.Fill;
            e.CellStyle.BackColor = fill;
            e.CellStyle.SelectionBackColor = Color.FromArgb((fill.R + 2 * 0xC6) / 3, (fill.G + 2 * 0xDC) / 3, (fill.B + 2 * 0xF5) / 3);
            if (cell.Number)
            {
                e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        }

        private CellView CellAt(int row, int column)
        {
            long key = ((long)row << 16) | (uint)column;
            CellView view;
            if (_cells.TryGetValue(key, out view))
            {
                return view;
            }
            view = new CellView();
            if (_sheet != null)
            {
                lock (_app.SyncRoot)
                {
                    IXLCell cell = _sheet.Sheet.Cell(row, column);
                    try
                    {
                        view.Text = cell.GetFormattedString();
                        view.Number = cell.DataType == XLDataType.Number || cell.DataType == XLDataType.DateTime;
                    }
                    catch (Exception)
                    {
                        // Any failure to read or format the cell shows as #NAME? here, whatever
                        // the cause, where Excel shows the cell's own error value.
                        view.Text = "#NAME?";
                    }
                    Excel.Interior interior = ((Excel.Range)_sheet.Cells.Item(row, column)).Interior;
                    object index = interior.ColorIndex;
                    if (index is int && (int)index != (int)Excel.XlColorIndex.xlColorIndexNone)
                    {
                        int bgr = Convert.ToInt32((object)interior.Color);
                        view.Fill = Color.FromArgb(bgr & 0xFF, (bgr >> 8) & 0xFF, (bgr >> 16) & 0xFF);
                    }
                }
            }
            _cells[key] = view;
            return view;
        }

        private static string AddressOf(List<Tuple<int, int>> cells)
        {
            int r1 = cells.Min(c => c.Item1), r2 = cells.Max(c => c.Item1);
            int c1 = cells.Min(c => c.Item2), c2 = cells.Max(c => c.Item2);
            if (cells.Distinct().Count() == (r2 - r1 + 1) * (c2 - c1 + 1))
            {
                return Address(r1, c1, r2, c2);
            }
            // Several areas: runs of adjacent cells in each row.
            List<string> areas = new List<string>();
            foreach (IGrouping<int, int> row in cells.Distinct().GroupBy(c => c.Item1, c => c.Item2).OrderBy(g => g.Key))
            {
                List<int> columns = row.OrderBy(c => c).ToList();
                int start = columns[0], last = start;
                foreach (int c in columns.Skip(1))
                {
                    if (c != last + 1)
                    {
                        areas.Add(Address(row.Key, start, row.Key, last));
                        start = c;
                    }
                    last = c;
                }
                areas.Add(Address(row.Key, start, row.Key, last));
            }
            return string.Join(",", areas);
        }

        private static string Address(int r1, int c1, int r2 = 0, int c2 = 0)
        {
            string first = ColumnName(c1) + r1;
            return r2 == 0 || (r1 == r2 && c1 == c2) ? first : first + ":" + ColumnName(c2) + r2;
        }

        private static string ColumnName(int column)
        {
            string name = "";
            for (; column > 0; column = (column - 1) / 26)
            {
                name = (char)('A' + (column - 1) % 26) + name;
            }
            return name;
        }
    }
}
