/*
 * A modal settings dialog loads add-in options from a registry key into static properties, lets
 * the user edit them, and writes them back when OK succeeds. Other code reads the static
 * properties, which are loaded once by the static constructor. Shortcuts are stored as strings in
 * which '^', '%' and '+' stand for Ctrl, Alt and Shift, followed by one character or a {NAME}, for
 * example "^{BACKSPACE}". ShortcutToCtrlAndKey and ControlAndKeyBoxesToShortcut convert between
 * that string form and the pair of combo boxes shown for each command, and CheckShortcuts
 * re-validates all pairs on every edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using Lormevia.Controls.ColorPicker;

namespace MiteFen
{
    internal class Settings : Form
    {
        private Manager _manager;
        private static readonly Color DefaultHighlightColorRoot = Color.FromArgb(255, 153, 255);      // excel 2007 pink
        private static readonly Color DefaultHighlightColorDependents = Color.FromArgb(153, 255, 204);     // excel 2007 green
        private static readonly Color DefaultHighlightColorPrecedents = Color.FromArgb(102, 204, 255);     // excel 2007 blue
        /// <summary>
        /// Custom palette shared by all three colour pickers; it is static, so it carries over
        /// between dialog instances and is saved with the other settings.
        /// </summary>
        private static int[] _customColors;
        /// <summary>
        /// Key names offered in the key combo boxes; the first 35 line up index by index with
        /// WinSpecialKeys, and the rest are single symbol characters that the shortcut syntax
        /// treats as modifiers or grouping, so they are written inside braces.
        /// </summary>
        private static readonly string[] SpecialKeys = new string[] {
            "BACKSPACE", "BREAK", "CAPSLOCK", "CLEAR", "DELETE",
            "DOWN", "END", "ESCAPE", "HELP", "HOME",
            "INSERT", "LEFT", "NUMLOCK", "PGDN", "PGUP",
            "RETURN", "RIGHT", "SCROLLLOCK", "TAB", "UP",
            "F1", "F2", "F3", "F4", "F5",
            "F6", "F7", "F8", "F9", "F10",
            "F11", "F12", "F13", "F14", "F15",
            "+", "-", "%", "{", "}",
            "[", "]", "~", "(", ")",
            "^" };
        /// <summary>
        /// Allowed rounding precisions; also the data source of cmbRounding and the whitelist used
        /// when reading and validating.
        /// </summary>
        private static readonly int[] PrecisionList = new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };

        // The winforms key codes matching the first entries of SpecialKeys
        private static readonly Keys[] WinSpecialKeys = new Keys[] {
            Keys.Back, Keys.Pause, Keys.Capital, Keys.Clear, Keys.Delete,
            Keys.Down, Keys.End, Keys.Escape, Keys.Help, Keys.Home,
            Keys.Insert, Keys.Left, Keys.NumLock, Keys.Next, Keys.Prior,
            Keys.Return, Keys.Right, Keys.Scroll, Keys.Tab, Keys.Up,
            Keys.F1, Keys.F2, Keys.F3, Keys.F4, Keys.F5,
            Keys.F6, Keys.F7, Keys.F8, Keys.F9, Keys.F10,
            Keys.F11, Keys.F12, Keys.F13, Keys.F14, Keys.F15 };
        /// <summary>
        /// Highest index of SpecialKeys that has a WinSpecialKeys entry (35 entries, indices 0 to
        /// 34); names past it are matched as characters instead.
        /// </summary>
        private static int MaxWinSpecialKeyIndex = 34;
        
        /// <summary>
        /// Modifier combination as bit flags so that subsets can be tested with HasFlag.
        /// </summary>
        [Flags]
        private enum CtrlKeys { None = 0, Ctrl = 1, Alt = 2, Shift = 4, AllOfThem = 7 };

        /// <summary>
        /// The order here is the order of the entries in every modifier combo box, so a combo's
        /// SelectedIndex indexes straight into this array; None is absent, so every shortcut needs
        /// at least one modifier.
        /// </summary>
        private static readonly CtrlKeys[] CtrlKeyOptions = new CtrlKeys[] {
            CtrlKeys.Ctrl, CtrlKeys.Alt, CtrlKeys.Shift,
            CtrlKeys.Ctrl | CtrlKeys.Shift, CtrlKeys.Ctrl | CtrlKeys.Alt, CtrlKeys.Alt | CtrlKeys.Shift,
            CtrlKeys.AllOfThem };

        /// <summary>
        /// Each command's (modifier combo, key combo) pair, in the order CheckShortcuts compares
        /// them.
        /// </summary>
        private List<Tuple<ComboBox, ComboBox>> _keyboardControlPairs;
        /// <summary>
        /// Turned off while the constructor fills the controls and while KeyTextChanged rewrites
        /// text, so that those changes do not trigger validation.
        /// </summary>
        private bool _checkShortcuts = false;

        private System.ComponentModel.IContainer components;
        private GroupBox groupBox1;
        private Button _buttonCancel;
        private Button _buttonOK;
        private ComboBox _controlGoBack;
        private Label label2;
        private GroupBox groupBox2;
        private CheckBox _checkPreciseEvaluation;
        private GroupBox groupBox3;
        private CheckBox _checkHighlightCells;
        private CheckBox _checkIconInRibbonGroup;
        private ErrorProvider errMain;
        private ComboBox _controlDependents;
        private Label label4;
        private ComboBox _controlPrecedents;
        private Label label3;
        private Panel _panelColors;
        private CustomToolStrip toolStrip3;
        private CustomToolStripSplitButton _colorPickerDependents;
        private CustomToolStrip toolStrip2;
        private CustomToolStripSplitButton _colorPickerPrecedents;
        private CustomToolStrip toolStrip1;
        private CustomToolStripSplitButton _colorPickerMain;
        private Label label7;
        private Label label6;
        private Label label5;
        private ComboBox _controlMap;
        private Label label1;
        private ComboBox _keyPrecedents;
        private ComboBox _keyMap;
        private ComboBox _keyGoBack;
        private ComboBox _keyDependents;
        private ComboBox cmbRounding;
        private Label label8;

        /// <summary>
        /// Persisted values; their setters are private, so only registry reads and ReadForm change
        /// them.
        /// </summary>
        public static bool DefaultPreciseEvaluation { get; private set; }
        public static bool HighlightCells { get; private set; }
        public static bool IconInRibbonGroup { get; private set; }
        public static string ShortcutGoBack { get; private set; }
        public static string ShortcutDependents { get; private set; }
        public static string ShortcutPrecedents { get; private set; }
        public static string ShortcutMap { get; private set; }

        public static bool PreciseEvaluation { get; set; }       // can change on the fly
        /// <summary>
        /// Fixed value, not stored in the registry.
        /// </summary>
        public static int HistoryLength { get { return 100; } }
        public static int RoundingPrecision { get; private set; }
        public static Color HighlightColorRoot { get; private set; }
        public static Color HighlightColorDependents { get; private set; }
        public static Color HighlightColorPrecedents { get; private set; }

        /// <summary>
        /// Builds the prefix part of a shortcut string, always in Ctrl, Alt, Shift order: all three
        /// flags give "^%+", None gives "".
        /// </summary>
        private static String CtrlKeysToShortcutPrefix(CtrlKeys keys)
        {
            StringBuilder sb = new StringBuilder();
            if (keys.HasFlag(CtrlKeys.Ctrl)) sb.Append('^');
            if (keys.HasFlag(CtrlKeys.Alt)) sb.Append('%');
            if (keys.HasFlag(CtrlKeys.Shift)) sb.Append('+');
            return sb.ToString();
        }

        /// <summary>
        /// Human-readable form of the same flags, for example Ctrl|Shift gives "Ctrl+Shift+", with
        /// a trailing '+' so the key name can be appended directly.
        /// </summary>
        private static String CtrlKeysToText(CtrlKeys keys)
        {
            StringBuilder sb = new StringBuilder();
            if (keys.HasFlag(CtrlKeys.Ctrl)) sb.Append("Ctrl+");
            if (keys.HasFlag(CtrlKeys.Alt)) sb.Append("Alt+");
            if (keys.HasFlag(CtrlKeys.Shift)) sb.Append("Shift+");
            return sb.ToString();
        }

        /// <summary>
        /// Splits a stored shortcut into modifier flags and an upper-case key name; a letter's case
        /// is folded into the Shift flag, so "^q" gives Ctrl and "Q" while "^Q" gives Ctrl|Shift
        /// and "Q".
        /// </summary>
        private static void ShortcutToCtrlAndKey(string shortcut, out CtrlKeys ctrl, out string key)
        {
            // Parse the string into CtrlKeys and key components
            ctrl = CtrlKeys.None;
            int i;
            for (i = 0; i < shortcut.Length; i++)
            {
                if (shortcut[i] == '^') ctrl |= CtrlKeys.Ctrl;
                else if (shortcut[i] == '%') ctrl |= CtrlKeys.Alt;
                else if (shortcut[i] == '+') ctrl |= CtrlKeys.Shift;
                else break;
            }
            // Everything after the leading modifier characters; "^%" leaves an empty key, which
            // callers treat as invalid.
            key = shortcut.Substring(i);

            // '~' is the shorthand for the Return key, and any text after it is ignored.
            if (key.Length == 0) return;
            else if (key[0] == '~') key = "RETURN";
            else
            {
                // Braced names such as "{BACKSPACE}" lose their braces; a name longer than one
                // character returns at once with its case and the Shift flag unchanged, while a
                // braced single symbol such as "{+}" continues into the case handling below.
                if (key.StartsWith("{") && key.EndsWith("}"))
                {
                    key = key.Substring(1, key.Length - 2);
                    // Special key name such as "PGUP"; there is no letter case to fold into Shift.
                    if (key.Length > 1) return;
                }
                else key = key.Substring(0, 1);

                // For unbraced keys only the first character counts. An upper-case letter means
                // Shift; anything else, including symbols like '+', clears Shift, because for them
                // Shift is not expressed by case.
                if (char.IsUpper(key[0])) ctrl |= CtrlKeys.Shift;
                else
                {
                    ctrl &= ~CtrlKeys.Shift;
                    key = key.ToUpper();
                }
            }
        }

        /// <summary>
        /// Decides whether a key event fires a stored shortcut. Ctrl and Alt must match exactly;
        /// for special keys Shift must match too, while for characters Shift is checked by
        /// comparing the produced character.
        /// </summary>
        public static bool KeyMatchesShortcut(KeyEventArgs e, string shortcut)
        {
            string key;
            CtrlKeys ctrl;

            // don't trigger this if shift/ctrl/alt are the only keys
            if (e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.ControlKey
                || e.KeyCode == Keys.Menu || (!e.Shift && !e.Control && !e.Alt)) return false;

            // A key press with no modifier, or a press of a modifier key on its own, has already
            // returned false above.
            ShortcutToCtrlAndKey(shortcut, out ctrl, out key);

            // An empty key name, for example from the shortcut "^", never matches.
            if (ctrl.HasFlag(CtrlKeys.Ctrl) != e.Control || ctrl.HasFlag(CtrlKeys.Alt) != e.Alt
                || key.Length == 0) return false;

            // check that the key matches
            int index = key == "%" ? -1 : Array.FindIndex(SpecialKeys, k => k == key);
            // Named keys such as BACKSPACE or F5 are compared by key code; the symbol entries lie
            // past MaxWinSpecialKeyIndex and take the character path instead.
            if (index >= 0 && index <= MaxWinSpecialKeyIndex)
                return e.KeyCode == WinSpecialKeys[index] && ctrl.HasFlag(CtrlKeys.Shift) == e.Shift;
            else
            {
                // A shortcut without Shift expects the lower-case character, for example "^q"
                // matches Ctrl+Q only when the key event's text is "q".
                if (!ctrl.HasFlag(CtrlKeys.Shift)) key = key.ToLower();
                return (WinAPI.GetCharsFromKeys(e.KeyCode, e.Shift) == key);
            }
        }

        /// <summary>
        /// Inverse of ShortcutToCtrlAndKey for one row of the form; returns null when either box is
        /// empty or the key text is neither a listed name nor a single character, which
        /// CheckShortcuts reports as invalid.
        /// </summary>
        private string ControlAndKeyBoxesToShortcut(ComboBox controlBox, ComboBox keyBox)
        {
            string key = keyBox.Text;
            if (string.IsNullOrEmpty(controlBox.Text) || string.IsNullOrEmpty(key)) return null;
            // Relies on the modifier combo's items being in CtrlKeyOptions order.
            var ctrlOption = CtrlKeyOptions[controlBox.SelectedIndex];
            
            // Listed names are braced, for example Ctrl plus "F5" gives "^{F5}"; single listed
            // symbols drop Shift, as ShortcutToCtrlAndKey would also clear it on reading.
            if (SpecialKeys.Contains(key))
            {
                if (key.Length == 1) ctrlOption &= ~CtrlKeys.Shift;
                return CtrlKeysToShortcutPrefix(ctrlOption) + '{' + key + '}';
            }
            else if (key.Length == 1)
            {
                // For a typed character, Shift is encoded by case: Ctrl+Shift with "Q" gives "^Q",
                // Ctrl alone with "Q" gives "^q".
                if (ctrlOption.HasFlag(CtrlKeys.Shift)) ctrlOption &= ~CtrlKeys.Shift;
                else key = key.ToLower();
                return CtrlKeysToShortcutPrefix(ctrlOption) + key;
            }
            return null;
        }

        /// <summary>
        /// Loads the stored settings before any static property is read.
        /// </summary>
        static Settings()
        {
            ReadRegistry();
        }

        /// <summary>
        /// Binds the combo boxes, reloads the stored values so the form shows what is saved rather
        /// than what an earlier dialog may have left in the static properties, and only then
        /// enables validation.
        /// </summary>
        public Settings(Manager manager)
        {
            InitializeComponent();
            this.SuspendLayout();

            // Create a list of all the control pairs
            _keyboardControlPairs = new List<Tuple<ComboBox, ComboBox>>(){
                new Tuple<ComboBox,ComboBox>(_controlPrecedents, _keyPrecedents),
                new Tuple<ComboBox,ComboBox>(_controlDependents, _keyDependents),
                new Tuple<ComboBox,ComboBox>(_controlGoBack, _keyGoBack),
                new Tuple<ComboBox,ComboBox>(_controlMap, _keyMap)};

            this.Text = "Lormevia Explorer Settings";
            _manager = manager;

            // Set ComboBoxes as a data source
            string[] ctrlKeysText = CtrlKeyOptions.Select(o => CtrlKeysToText(o)).ToArray();
            foreach (var pair in _keyboardControlPairs)
            {
                // Each combo gets its own array copy; in WinForms, binding several controls to the
                // same list instance shares one currency manager, which would make their
                // selections move together.
                pair.Item1.DataSource = ctrlKeysText.Clone();
                pair.Item2.DataSource = SpecialKeys.Clone();
            }
            cmbRounding.DataSource = PrecisionList;

            // populate the form
            ReadRegistry();
            UpdateForm();

            // Runs one validation pass so that invalid stored shortcuts are flagged as soon as the
            // form opens.
            _checkShortcuts = true;
            CheckShortcuts(null, null);

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Shows a stored shortcut in a row's two boxes; a modifier set missing from CtrlKeyOptions
        /// yields index -1 and leaves that combo unselected.
        /// </summary>
        private void UpdateShortcutControls(ComboBox controlBox, ComboBox keyBox, string shortcut)
        {
            CtrlKeys ctrl;
            string key;
            ShortcutToCtrlAndKey(shortcut, out ctrl, out key);

            controlBox.SelectedIndex = Array.FindIndex(CtrlKeyOptions, o => o == ctrl);
            keyBox.SelectedIndex = Array.FindIndex(SpecialKeys, k => k == key);
            // A plain letter is not in SpecialKeys, so its index is -1 and it is shown by setting
            // the text directly.
            keyBox.Text = key;
        }

        /// <summary>
        /// Display form of a shortcut: "^{BACKSPACE}" gives "Ctrl+Backspace" and "^Q" gives
        /// "Ctrl+Shift+Q"; only the first letter of the key name stays upper case.
        /// </summary>
        public static string ShortcutText(string shortcut)
        {
            CtrlKeys ctrl;
            string key;
            ShortcutToCtrlAndKey(shortcut, out ctrl, out key);

            if (key.Length == 0) return "<invalid shortcut>";
            // we're not using key.ToTitleCase() because we don't want to destroy the word "shift" etc.
            return CtrlKeysToText(ctrl) + key[0] + key.Substring(1).ToLower();
        }

        /// <summary>
        /// Reads every setting with a default for missing values; the value names must match those
        /// written by UpdateRegistry, and the precedents shortcut is stored under
        /// "ShortcutExplore".
        /// </summary>
        private static void ReadRegistry()
        {
            using (var KeySettings = GL.RegistryKeySettings)
            {
                DefaultPreciseEvaluation = Convert.ToBoolean(KeySettings.GetValue("PreciseEvaluation", 1));
                HighlightCells = Convert.ToBoolean(KeySettings.GetValue("HighlightCells", 1));
                IconInRibbonGroup = Convert.ToBoolean(KeySettings.GetValue("IconInRibbonGroup", 1));
                ShortcutGoBack = (string)KeySettings.GetValue("ShortcutGoBack", @"^{BACKSPACE}");
                ShortcutPrecedents = (string)KeySettings.GetValue("ShortcutExplore", "^q");
                ShortcutDependents = (string)KeySettings.GetValue("ShortcutDependents", "^Q");
                ShortcutMap = (string)KeySettings.GetValue("ShortcutMap", "^M");
                HighlightColorRoot = KeySettings.GetColor("HighlightColorRoot", DefaultHighlightColorRoot);
                HighlightColorDependents = KeySettings.GetColor("HighlightColorDependents", DefaultHighlightColorDependents);
                HighlightColorPrecedents = KeySettings.GetColor("HighlightColorPrecedents", DefaultHighlightColorPrecedents);
                RoundingPrecision = (int)KeySettings.GetValue("RoundingPrecision", 2);
                // An out-of-range stored precision falls back to 2.
                if (Array.IndexOf(PrecisionList, RoundingPrecision) < 0) RoundingPrecision = 2;

                // When no palette is stored, it defaults to the three default highlight colours in
                // BGR integer form, the layout the picker's CustomColors uses.
                _customColors = Helpers.HexStringToIntArray((string)KeySettings.GetValue("CustomColors", Helpers.IntArrayToHexString(new int[] 
                    { DefaultHighlightColorRoot.ToBgr(), DefaultHighlightColorPrecedents.ToBgr(), DefaultHighlightColorDependents.ToBgr() })));

                // Each read resets the runtime PreciseEvaluation flag to the saved default.
                PreciseEvaluation = DefaultPreciseEvaluation;
            }
        }

        /// <summary>
        /// Writes booleans as 0 or 1 integers, matching the Convert.ToBoolean reads in
        /// ReadRegistry.
        /// </summary>
        private void UpdateRegistry()
        {
            using (var KeySettings = GL.RegistryKeySettings)
            {
                KeySettings.SetValue("PreciseEvaluation", Convert.ToInt32(DefaultPreciseEvaluation));
                KeySettings.SetValue("HighlightCells", Convert.ToInt32(HighlightCells));
                KeySettings.SetValue("IconInRibbonGroup", Convert.ToInt32(IconInRibbonGroup));
                KeySettings.SetValue("ShortcutGoBack", ShortcutGoBack);
                KeySettings.SetValue("ShortcutExplore", ShortcutPrecedents);
                KeySettings.SetValue("ShortcutDependents", ShortcutDependents);
                KeySettings.SetValue("ShortcutMap", ShortcutMap);
                KeySettings.SetColor("HighlightColorRoot", HighlightColorRoot);
                KeySettings.SetColor("HighlightColorDependents", HighlightColorDependents);
                KeySettings.SetColor("HighlightColorPrecedents", HighlightColorPrecedents);
                KeySettings.SetValue("CustomColors", Helpers.IntArrayToHexString(_customColors));
                KeySettings.SetValue("RoundingPrecision", RoundingPrecision);
            }
        }

        /// <summary>
        /// Copies the controls into the static properties; a row that does not form a valid
        /// shortcut stores null, which is why OK is disabled until CheckShortcuts passes.
        /// </summary>
        private void ReadForm()
        {
            DefaultPreciseEvaluation = _checkPreciseEvaluation.Checked;
            HighlightCells = _checkHighlightCells.Checked;
            IconInRibbonGroup = _checkIconInRibbonGroup.Checked;

            ShortcutPrecedents = ControlAndKeyBoxesToShortcut(_controlPrecedents, _keyPrecedents);
            ShortcutDependents = ControlAndKeyBoxesToShortcut(_controlDependents, _keyDependents);
            ShortcutGoBack = ControlAndKeyBoxesToShortcut(_controlGoBack, _keyGoBack);
            ShortcutMap = ControlAndKeyBoxesToShortcut(_controlMap, _keyMap);

            HighlightColorRoot = _colorPickerMain.Color;
            HighlightColorDependents = _colorPickerDependents.Color;
            HighlightColorPrecedents = _colorPickerPrecedents.Color;
            // Safe to parse here only because OK is enabled only when CheckShortcuts has found the
            // text to be a listed precision.
            RoundingPrecision = int.Parse(cmbRounding.Text);
        }

        /// <summary>
        /// Inverse of ReadForm; it must run after the combo data sources are set, because
        /// UpdateShortcutControls selects by index.
        /// </summary>
        private void UpdateForm()
        {
            _checkPreciseEvaluation.Checked = DefaultPreciseEvaluation;
            _checkHighlightCells.Checked = HighlightCells;
            _checkIconInRibbonGroup.Checked = IconInRibbonGroup;

            UpdateShortcutControls(_controlPrecedents, _keyPrecedents, ShortcutPrecedents);
            UpdateShortcutControls(_controlDependents, _keyDependents, ShortcutDependents);
            UpdateShortcutControls(_controlGoBack, _keyGoBack, ShortcutGoBack);
            UpdateShortcutControls(_controlMap, _keyMap, ShortcutMap);

            UpdateCustomColors();

            _colorPickerMain.Color = HighlightColorRoot;
            _colorPickerDependents.Color = HighlightColorDependents;
            _colorPickerPrecedents.Color = HighlightColorPrecedents;
            // The colour panel follows the highlight checkbox both here and on later toggles.
            _panelColors.Enabled = _checkHighlightCells.Checked;

            // adding some events, since it is not possible to add all the custom colors at once and hook an event to them (there is a CustomColors array though)
            // I don't actually need to hook colorSelected of _colorPickerMain, but doing it anyway to make things clear
            foreach (var c in new CustomToolStripSplitButton[] { _colorPickerMain, _colorPickerPrecedents, _colorPickerDependents })
                c.ColorSelected += ColorSelected;
            cmbRounding.Text = RoundingPrecision.ToString();
        }

        /// <summary>
        /// After any picker closes with a choice, its palette becomes the shared one and is pushed
        /// to the other two pickers.
        /// </summary>
        void ColorSelected(object sender, ColorSelectedArg e)
        {
            _customColors = (sender as CustomToolStripSplitButton).Window.CustomColors;
            UpdateCustomColors();
        }

        private void UpdateCustomColors()
        {
            foreach (var c in new CustomToolStripSplitButton[] { _colorPickerMain, _colorPickerPrecedents, _colorPickerDependents })
                c.Window.CustomColors = _customColors;
        }

        /// <summary>
        /// Applies the form, asks the manager to register the new shortcuts, and saves to the
        /// registry only if that succeeds.
        /// </summary>
        private void _buttonOK_Click(object sender, EventArgs e)
        {
            bool oldIconInRibbonGroup = IconInRibbonGroup;
            ReadForm();
            // The ribbon is refreshed only when the icon option actually changed.
            if (IconInRibbonGroup != oldIconInRibbonGroup) _manager.RibbonInvalidate(Command.ExplorePrecedents);
            // On failure DialogResult is reset to None, which cancels the close that the OK
            // button's DialogResult would otherwise cause; the static properties already hold the
            // new values.
            if (_manager.SetupExcelShortcuts(false))
                // all ok
                UpdateRegistry();
            else
                // don't close the form
                this.DialogResult = System.Windows.Forms.DialogResult.None;
        }

        /// <summary>
        /// Compares all six distinct pairs of the four rows; a row is invalid when its shortcut is
        /// null or equals another row's, and OK stays disabled while any row or the precision is
        /// invalid.
        /// </summary>
        private void CheckShortcuts(object sender, EventArgs e)
        {
            if (_checkShortcuts == false) return;

            HashSet<Tuple<ComboBox, ComboBox>> invalidPairs = new HashSet<Tuple<ComboBox, ComboBox>>();

            for (int i = 0; i < _keyboardControlPairs.Count - 1; i++)
                for (int j = i + 1; j < _keyboardControlPairs.Count; j++)
                {
                    Tuple<ComboBox, ComboBox> pair1 = _keyboardControlPairs[i], pair2 = _keyboardControlPairs[j];
                    string shortcut1 = ControlAndKeyBoxesToShortcut(pair1.Item1, pair1.Item2);
                    string shortcut2 = ControlAndKeyBoxesToShortcut(pair2.Item1, pair2.Item2);
                    // Both rows of a duplicate are flagged, so the user sees which two clash.
                    if (shortcut1 == null || shortcut1 == shortcut2) invalidPairs.Add(pair1);
                    if (shortcut2 == null || shortcut1 == shortcut2) invalidPairs.Add(pair2);
                }

            foreach (var pair in _keyboardControlPairs)
            {
                if (invalidPairs.Contains(pair))
                {
                    errMain.SetIconAlignment(pair.Item1, ErrorIconAlignment.TopLeft);
                    errMain.SetError(pair.Item1, "Please enter a valid and unique shortcut key");
                }
                else errMain.SetError(pair.Item1, "");
            }

            // Check rounding
            int precision;
            // The rounding box is editable, so typed text is parsed and checked against
            // PrecisionList.
            bool valid_precision = int.TryParse(cmbRounding.Text, out precision) && Array.IndexOf(PrecisionList, precision) >= 0;
            errMain.SetError(cmbRounding, valid_precision ? "" : "Invalid value");

            _buttonOK.Enabled = (invalidPairs.Count == 0 && valid_precision);
        }

        /// <summary>
        /// Upper-cases typed key text that is not a list item, for example "q" becomes "Q", so the
        /// stored case always comes from the Shift choice, then revalidates.
        /// </summary>
        private void KeyTextChanged(object sender, EventArgs e)
        {
            if (_checkShortcuts == false) return;

            ComboBox obj = sender as ComboBox;
            if (obj.Text.Length > 0 && obj.SelectedIndex < 0)
            {
                // Setting Text raises TextChanged again; clearing the flag makes that nested call
                // return at once.
                _checkShortcuts = false;
                obj.Text = obj.Text.ToUpper();
                // Puts the caret back at the end, since replacing the text moves it.
                obj.SelectionStart = obj.Text.Length;
                obj.SelectionLength = 0;
                _checkShortcuts = true;
            }

            CheckShortcuts(sender, e);
        }

        private void _checkHighlightCells_CheckedChanged(object sender, EventArgs e)
        {
            _panelColors.Enabled = _checkHighlightCells.Checked;
        }

        /// <summary>
        /// Disposes the designer's component container, which owns the error provider.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and wires events: key combos are editable with one character at most,
        /// modifier combos are drop-down lists, and every change calls CheckShortcuts or
        /// KeyTextChanged.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Settings));
            this.groupBox1 = new GroupBox();
            this._keyMap = new ComboBox();
            this._keyGoBack = new ComboBox();
            this._keyDependents = new ComboBox();
            this._keyPrecedents = new ComboBox();
            this._controlMap = new ComboBox();
            this._controlGoBack = new ComboBox();
            this._controlDependents = new ComboBox();
            this.label1 = new Label();
            this.label2 = new Label();
            this.label4 = new Label();
            this._controlPrecedents = new ComboBox();
            this.label3 = new Label();
            this._buttonCancel = new Button();
            this._buttonOK = new Button();
            this.groupBox2 = new GroupBox();
            this.cmbRounding = new ComboBox();
            this.label8 = new Label();
            this._checkPreciseEvaluation = new CheckBox();
            this._checkIconInRibbonGroup = new CheckBox();
            this.groupBox3 = new GroupBox();
            this._panelColors = new Panel();
            this.toolStrip3 = new CustomToolStrip();
            this._colorPickerDependents = new CustomToolStripSplitButton();
            this.toolStrip2 = new CustomToolStrip();
            this._colorPickerPrecedents = new CustomToolStripSplitButton();
            this.toolStrip1 = new CustomToolStrip();
            this._colorPickerMain = new CustomToolStripSplitButton();
            this.label7 = new Label();
            this.label6 = new Label();
            this.label5 = new Label();
            this._checkHighlightCells = new CheckBox();
            this.errMain = new ErrorProvider(this.components);
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this._panelColors.SuspendLayout();
            this.toolStrip3.SuspendLayout();
            this.toolStrip2.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errMain)).BeginInit();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox1.Controls.Add(this._keyMap);
            this.groupBox1.Controls.Add(this._keyGoBack);
            this.groupBox1.Controls.Add(this._keyDependents);
            this.groupBox1.Controls.Add(this._keyPrecedents);
            this.groupBox1.Controls.Add(this._controlMap);
            this.groupBox1.Controls.Add(this._controlGoBack);
            this.groupBox1.Controls.Add(this._controlDependents);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this._controlPrecedents);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Location = new Point(8, 9);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(334, 140);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Keyboard shortcuts";
            // 
            // _keyMap
            // 
            this._keyMap.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this._keyMap.Location = new Point(231, 104);
            this._keyMap.MaxLength = 1;
            this._keyMap.Name = "_keyMap";
            this._keyMap.Size = new Size(94, 21);
            this._keyMap.TabIndex = 7;
            this._keyMap.SelectedIndexChanged += new EventHandler(this.CheckShortcuts);
            this._keyMap.TextChanged += new EventHandler(this.KeyTextChanged);
            // 
            // _keyGoBack
            // 
            this._keyGoBack.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this._keyGoBack.Location = new Point(231, 77);
            this._keyGoBack.MaxLength = 1;
            this._keyGoBack.Name = "_keyGoBack";
            this._keyGoBack.Size = new Size(94, 21);
            this._keyGoBack.TabIndex = 5;
            this._keyGoBack.SelectedIndexChanged += new EventHandler(this.CheckShortcuts);
            this._keyGoBack.TextChanged += new EventHandler(this.KeyTextChanged);
            // 
            // _keyDependents
            // 
            this._keyDependents.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this._keyDependents.Location = new Point(231, 48);
            this._keyDependents.MaxLength = 1;
            this._keyDependents.Name = "_keyDependents";
            this._keyDependents.Size = new Size(94, 21);
            this._keyDependents.TabIndex = 3;
            this._keyDependents.SelectedIndexChanged += new EventHandler(this.CheckShortcuts);
            this._keyDependents.TextChanged += new EventHandler(this.KeyTextChanged);
            // 
            // _keyPrecedents
            // 
            this._keyPrecedents.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this._keyPrecedents.Location = new Point(231, 21);
            this._keyPrecedents.MaxLength = 1;
            this._keyPrecedents.Name = "_keyPrecedents";
            this._keyPrecedents.Size = new Size(94, 21);
            this._keyPrecedents.TabIndex = 1;
            this._keyPrecedents.SelectedIndexChanged += new EventHandler(this.CheckShortcuts);
            this._keyPrecedents.TextChanged += new EventHandler(this.KeyTextChanged);
            // 
            // _controlMap
            // 
            this._controlMap.DropDownStyle = ComboBoxStyle.DropDownList;
            this._controlMap.FormattingEnabled = true;
            this._controlMap.Location = new Point(127, 104);
            this._controlMap.Name = "_controlMap";
            this._controlMap.Size = new Size(94, 21);
            this._controlMap.TabIndex = 6;
            this._controlMap.SelectedIndexChanged += new EventHandler(this.CheckShortcuts);
            // 
            // _controlGoBack
            // 
            this._controlGoBack.DropDownStyle = ComboBoxStyle.DropDownList;
            this._controlGoBack.FormattingEnabled = true;
            this._controlGoBack.Location = new Point(127, 76);
            this._controlGoBack.Name = "_controlGoBack";
            this._controlGoBack.Size = new Size(94, 21);
            this._controlGoBack.TabIndex = 4;
            this._controlGoBack.SelectedIndexChanged += new EventHandler(this.CheckShortcuts);
            // 
            // _controlDependents
            // 
            this._controlDependents.DropDownStyle = ComboBoxStyle.DropDownList;
            this._controlDependents.FormattingEnabled = true;
            this._controlDependents.Location = new Point(127, 48);
            this._controlDependents.Name = "_controlDependents";
            this._controlDependents.Size = new Size(94, 21);
            this._controlDependents.TabIndex = 2;
            this._controlDependents.SelectedIndexChanged += new EventHandler(this.CheckShortcuts);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(7, 108);
            this.label1.Name = "label1";
            this.label1.Size = new Size(68, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Formula Map";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(7, 80);
            this.label2.Name = "label2";
            this.label2.Size = new Size(52, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Go Back:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(7, 52);
            this.label4.Name = "label4";
            this.label4.Size = new Size(106, 13);
            this.label4.TabIndex = 0;
            this.label4.Text = "Explore Dependents:";
            // 
            // _controlPrecedents
            // 
            this._controlPrecedents.DropDownStyle = ComboBoxStyle.DropDownList;
            this._controlPrecedents.FormattingEnabled = true;
            this._controlPrecedents.Location = new Point(127, 20);
            this._controlPrecedents.Name = "_controlPrecedents";
            this._controlPrecedents.Size = new Size(94, 21);
            this._controlPrecedents.TabIndex = 0;
            this._controlPrecedents.SelectedIndexChanged += new EventHandler(this.CheckShortcuts);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(7, 24);
            this.label3.Name = "label3";
            this.label3.Size = new Size(102, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "Explore Precedents:";
            // 
            // _buttonCancel
            // 
            this._buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this._buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._buttonCancel.Location = new Point(257, 402);
            this._buttonCancel.Name = "_buttonCancel";
            this._buttonCancel.Size = new Size(85, 25);
            this._buttonCancel.TabIndex = 4;
            this._buttonCancel.Text = "Cancel";
            this._buttonCancel.UseVisualStyleBackColor = true;
            // 
            // _buttonOK
            // 
            this._buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this._buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this._buttonOK.Location = new Point(166, 402);
            this._buttonOK.Name = "_buttonOK";
            this._buttonOK.Size = new Size(85, 25);
            this._buttonOK.TabIndex = 3;
            this._buttonOK.Text = "OK";
            this._buttonOK.UseVisualStyleBackColor = true;
            this._buttonOK.Click += new EventHandler(this._buttonOK_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox2.Controls.Add(this.cmbRounding);
            this.groupBox2.Controls.Add(this.label8);
            this.groupBox2.Controls.Add(this._checkPreciseEvaluation);
            this.groupBox2.Controls.Add(this._checkIconInRibbonGroup);
            this.groupBox2.Location = new Point(8, 292);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(334, 102);
            this.groupBox2.TabIndex = 2;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Other options";
            // 
            // cmbRounding
            // 
            this.cmbRounding.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.cmbRounding.Location = new Point(199, 68);
            this.cmbRounding.MaxLength = 1;
            this.cmbRounding.Name = "cmbRounding";
            this.cmbRounding.Size = new Size(44, 21);
            this.cmbRounding.TabIndex = 4;
            this.cmbRounding.TextChanged += new EventHandler(this.CheckShortcuts);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new Point(7, 71);
            this.label8.Margin = new Padding(0);
            this.label8.Name = "label8";
            this.label8.Size = new Size(177, 13);
            this.label8.TabIndex = 8;
            this.label8.Text = "Rounding precision (decimal places)";
            // 
            // _checkPreciseEvaluation
            // 
            this._checkPreciseEvaluation.AutoSize = true;
            this._checkPreciseEvaluation.Location = new Point(10, 22);
            this._checkPreciseEvaluation.Name = "_checkPreciseEvaluation";
            this._checkPreciseEvaluation.Size = new Size(217, 17);
            this._checkPreciseEvaluation.TabIndex = 0;
            this._checkPreciseEvaluation.Text = "Precise formula evaluation (may be slow)";
            this._checkPreciseEvaluation.UseVisualStyleBackColor = true;
            // 
            // _checkIconInRibbonGroup
            // 
            this._checkIconInRibbonGroup.AutoSize = true;
            this._checkIconInRibbonGroup.Location = new Point(10, 46);
            this._checkIconInRibbonGroup.Margin = new Padding(3, 3, 0, 0);
            this._checkIconInRibbonGroup.Name = "_checkIconInRibbonGroup";
            this._checkIconInRibbonGroup.Size = new Size(230, 17);
            this._checkIconInRibbonGroup.TabIndex = 1;
            this._checkIconInRibbonGroup.Text = "Show icon in Formula Auditing ribbon group";
            this._checkIconInRibbonGroup.UseVisualStyleBackColor = true;
            // 
            // groupBox3
            // 
            this.groupBox3.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox3.Controls.Add(this._panelColors);
            this.groupBox3.Controls.Add(this._checkHighlightCells);
            this.groupBox3.Location = new Point(8, 155);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new Size(334, 131);
            this.groupBox3.TabIndex = 1;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Highlighting";
            // 
            // _panelColors
            // 
            this._panelColors.Controls.Add(this.toolStrip3);
            this._panelColors.Controls.Add(this.toolStrip2);
            this._panelColors.Controls.Add(this.toolStrip1);
            this._panelColors.Controls.Add(this.label7);
            this._panelColors.Controls.Add(this.label6);
            this._panelColors.Controls.Add(this.label5);
            this._panelColors.Location = new Point(6, 45);
            this._panelColors.Name = "_panelColors";
            this._panelColors.Size = new Size(250, 78);
            this._panelColors.TabIndex = 6;
            // 
            // toolStrip3
            // 
            this.toolStrip3.BackColor = SystemColors.Control;
            this.toolStrip3.Dock = DockStyle.None;
            this.toolStrip3.GripMargin = new Padding(0);
            this.toolStrip3.Items.AddRange(new ToolStripItem[] { this._colorPickerDependents });
            this.toolStrip3.LayoutStyle = ToolStripLayoutStyle.Flow;
            this.toolStrip3.Location = new Point(120, 52);
            this.toolStrip3.Name = "toolStrip3";
            this.toolStrip3.Size = new Size(49, 23);
            this.toolStrip3.TabIndex = 2;
            this.toolStrip3.Text = "toolStrip3";
            // 
            // _colorPickerDependents
            // 
            this._colorPickerDependents.Color = Color.White;
            this._colorPickerDependents.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this._colorPickerDependents.Image = (Image)resources.GetObject("_colorPickerDependents.Image");
            this._colorPickerDependents.ImageHeight = 16;
            this._colorPickerDependents.ImageScaling = ToolStripItemImageScaling.None;
            this._colorPickerDependents.ImageTransparentColor = Color.Magenta;
            this._colorPickerDependents.ImageWidth = 32;
            this._colorPickerDependents.Name = "_colorPickerDependents";
            this._colorPickerDependents.Size = new Size(48, 20);
            // 
            // toolStrip2
            // 
            this.toolStrip2.BackColor = SystemColors.Control;
            this.toolStrip2.Dock = DockStyle.None;
            this.toolStrip2.GripMargin = new Padding(0);
            this.toolStrip2.Items.AddRange(new ToolStripItem[] { this._colorPickerPrecedents });
            this.toolStrip2.LayoutStyle = ToolStripLayoutStyle.Flow;
            this.toolStrip2.Location = new Point(120, 27);
            this.toolStrip2.Name = "toolStrip2";
            this.toolStrip2.Size = new Size(49, 23);
            this.toolStrip2.TabIndex = 1;
            this.toolStrip2.Text = "toolStrip2";
            // 
            // _colorPickerPrecedents
            // 
            this._colorPickerPrecedents.BackColor = SystemColors.ControlDark;
            this._colorPickerPrecedents.Color = Color.White;
            this._colorPickerPrecedents.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this._colorPickerPrecedents.Image = (Image)resources.GetObject("_colorPickerPrecedents.Image");
            this._colorPickerPrecedents.ImageHeight = 16;
            this._colorPickerPrecedents.ImageScaling = ToolStripItemImageScaling.None;
            this._colorPickerPrecedents.ImageTransparentColor = Color.Magenta;
            this._colorPickerPrecedents.ImageWidth = 32;
            this._colorPickerPrecedents.Name = "_colorPickerPrecedents";
            this._colorPickerPrecedents.Size = new Size(48, 20);
            // 
            // toolStrip1
            // 
            this.toolStrip1.BackColor = SystemColors.Control;
            this.toolStrip1.Dock = DockStyle.None;
            this.toolStrip1.GripMargin = new Padding(0);
            this.toolStrip1.Items.AddRange(new ToolStripItem[] { this._colorPickerMain });
            this.toolStrip1.LayoutStyle = ToolStripLayoutStyle.Flow;
            this.toolStrip1.Location = new Point(120, 2);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new Size(49, 23);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // _colorPickerMain
            // 
            this._colorPickerMain.BackColor = SystemColors.Control;
            this._colorPickerMain.BackgroundImageLayout = ImageLayout.None;
            this._colorPickerMain.Color = Color.White;
            this._colorPickerMain.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this._colorPickerMain.Image = (Image)resources.GetObject("_colorPickerMain.Image");
            this._colorPickerMain.ImageHeight = 16;
            this._colorPickerMain.ImageScaling = ToolStripItemImageScaling.None;
            this._colorPickerMain.ImageTransparentColor = Color.Magenta;
            this._colorPickerMain.ImageWidth = 32;
            this._colorPickerMain.Name = "_colorPickerMain";
            this._colorPickerMain.Size = new Size(48, 20);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new Point(1, 57);
            this.label7.Margin = new Padding(0);
            this.label7.Name = "label7";
            this.label7.Size = new Size(87, 13);
            this.label7.TabIndex = 6;
            this.label7.Text = "Dependent cells:";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new Point(1, 32);
            this.label6.Margin = new Padding(0);
            this.label6.Name = "label6";
            this.label6.Size = new Size(83, 13);
            this.label6.TabIndex = 7;
            this.label6.Text = "Precedent cells:";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new Point(1, 7);
            this.label5.Margin = new Padding(0);
            this.label5.Name = "label5";
            this.label5.Size = new Size(104, 13);
            this.label5.TabIndex = 8;
            this.label5.Text = "Cells being explored:";
            // 
            // _checkHighlightCells
            // 
            this._checkHighlightCells.AutoSize = true;
            this._checkHighlightCells.Location = new Point(10, 22);
            this._checkHighlightCells.Name = "_checkHighlightCells";
            this._checkHighlightCells.Size = new Size(135, 17);
            this._checkHighlightCells.TabIndex = 0;
            this._checkHighlightCells.Text = "Highlight cells on sheet";
            this._checkHighlightCells.UseVisualStyleBackColor = true;
            this._checkHighlightCells.CheckedChanged += new EventHandler(this._checkHighlightCells_CheckedChanged);
            // 
            // errMain
            // 
            this.errMain.BlinkStyle = ErrorBlinkStyle.NeverBlink;
            this.errMain.ContainerControl = this;
            // 
            // Settings
            // 
            this.AcceptButton = this._buttonOK;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.CancelButton = this._buttonCancel;
            this.ClientSize = new Size(351, 435);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this._buttonCancel);
            this.Controls.Add(this._buttonOK);
            this.Controls.Add(this.groupBox1);
            this.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Settings";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Lormevia Explorer Settings";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this._panelColors.ResumeLayout(false);
            this._panelColors.PerformLayout();
            this.toolStrip3.ResumeLayout(false);
            this.toolStrip3.PerformLayout();
            this.toolStrip2.ResumeLayout(false);
            this.toolStrip2.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errMain)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
