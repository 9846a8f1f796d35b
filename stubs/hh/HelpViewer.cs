// Stand-in for hh.exe, the Windows help viewer (started by the hh.exe script): shows the pages of the help file
// (the default topic first) as formatted text in a window.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace HelpViewer
{
    class HelpForm : Form
    {
        readonly ChmFile _chm;
        readonly ListBox _pages = new ListBox { Dock = DockStyle.Left, Width = 160, IntegralHeight = false };
        readonly RichTextBox _text = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = SystemColors.Window };

        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            // "file.chm::/page.htm" names a page as well; the file is the part before "::".
            string path = args.Length > 0 ? string.Join(" ", args).Split(new[] { "::" }, StringSplitOptions.None)[0].Trim('"') : null;
            try
            {
                using (var chm = new ChmFile(path ?? throw new IOException("No help file given.")))
                {
                    Application.Run(new HelpForm(chm, Path.GetFileName(path)));
                }
                return 0;
            }
            catch (Exception ex) when (ex is IOException || ex is DllNotFoundException)
            {
                MessageBox.Show(ex.Message, "HTML Help", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        HelpForm(ChmFile chm, string fileName)
        {
            _chm = chm;
            Text = chm.SystemEntry(3) ?? fileName;
            Size = new Size(820, 640);
            Controls.Add(_text);
            Controls.Add(new Splitter { Dock = DockStyle.Left });
            Controls.Add(_pages);

            List<string> pages = chm.Pages();
            _pages.Items.AddRange(pages.ToArray());
            _pages.SelectedIndexChanged += (s, e) => ShowPage((string)_pages.SelectedItem);
            string start = "/" + (chm.SystemEntry(2) ?? "").TrimStart('/');
            int index = pages.FindIndex(p => string.Equals(p, start, StringComparison.OrdinalIgnoreCase));
            // Fonts set before the text box has its window are lost under Mono, so the first page
            // is shown on Load.
            if (pages.Count > 0)
                Load += (s, e) => _pages.SelectedIndex = Math.Max(index, 0);
        }

        void ShowPage(string page)
        {
            _text.Clear();
            byte[] data = page == null ? null : _chm.Read(page);
            if (data != null)
                Render(Encoding.UTF8.GetString(data));
        }

        /// <summary>
        /// Writes the HTML as text: headings, table headers and b/strong bold, i/em italic, one line
        /// per paragraph, list item and table row, table cells separated by dashes.
        /// </summary>
        void Render(string html)
        {
            html = Regex.Replace(html, @"<(head|script|style)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            float size = Font.Size;
            int bold = 0, italic = 0;
            float heading = 0;
            bool firstCell = true, cellSeparator = false;
            foreach (Match m in Regex.Matches(html, @"<(/?)(\w+)[^>]*>|[^<]+"))
            {
                if (!m.Groups[2].Success)
                {
                    string text = WebUtility.HtmlDecode(Regex.Replace(m.Value, @"\s+", " "));
                    if (_text.TextLength == 0 || _text.Text.EndsWith("\n")) text = text.TrimStart();
                    if (text.Length == 0) continue;
                    if (cellSeparator) Append(" — ", Font);
                    cellSeparator = false;
                    var style = (bold > 0 || heading > 0 ? FontStyle.Bold : 0) | (italic > 0 ? FontStyle.Italic : 0);
                    Append(text, new Font(Font.FontFamily, heading > 0 ? heading : size, style));
                    continue;
                }
                bool end = m.Groups[1].Value == "/";
                switch (m.Groups[2].Value.ToLowerInvariant())
                {
                    case "h1": case "h2": case "h3":
                        heading = end ? 0 : size + 8 - 2 * (m.Groups[2].Value[1] - '1');
                        Break(end ? 1 : 2);
                        break;
                    case "p": case "div": case "table":
                        Break(2);
                        break;
                    case "br":
                        Break(1);
                        break;
                    case "tr":
                        Break(1);
                        firstCell = true;
                        cellSeparator = false;
                        break;
                    case "li":
                        if (!end) { Break(1); Append("• ", Font); }
                        break;
                    case "td": case "th":
                        // An empty cell adds no separator: it comes before the next cell's text.
                        if (!end && !firstCell) cellSeparator = true;
                        if (!end) firstCell = false;
                        if (m.Groups[2].Value.ToLowerInvariant() == "th") bold += end ? -1 : 1;
                        break;
                    case "b": case "strong":
                        bold += end ? -1 : 1;
                        break;
                    case "i": case "em":
                        italic += end ? -1 : 1;
                        break;
                }
            }
            _text.Select(0, 0);
        }

        // Ends the current line and leaves up to lines-1 blank lines after it.
        void Break(int lines)
        {
            if (_text.TextLength == 0) return;
            int have = _text.Text.Length - _text.Text.TrimEnd('\n').Length;
            if (have < lines) Append(new string('\n', lines - have), Font);
        }

        void Append(string text, Font font)
        {
            int start = _text.TextLength;
            _text.AppendText(text);
            _text.Select(start, text.Length);
            _text.SelectionFont = font;
        }
    }
}
