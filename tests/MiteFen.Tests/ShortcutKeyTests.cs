/*
 * Checks Settings.KeyMatchesShortcut on Excel OnKey strings. A lowercase letter must come without
 * Shift and an uppercase one with it, and "{%}" matches Ctrl+Shift+5 but not Ctrl+5, on a layout
 * where Shift+5 types %.
 */
using System.Windows.Forms;
using Xunit;

namespace MiteFen.Tests
{
    public class ShortcutKeyTests
    {
        // The key's character comes from the keyboard layout (WinAPI.GetCharsFromKeys).
        [Fact]
        public void ShortcutMatchesTheCharacterTheKeyTypes()
        {
            Assert.True(Settings.KeyMatchesShortcut(new KeyEventArgs(Keys.Control | Keys.Q), "^q"));
            Assert.False(Settings.KeyMatchesShortcut(new KeyEventArgs(Keys.Control | Keys.Q), "^Q"));
            Assert.True(Settings.KeyMatchesShortcut(new KeyEventArgs(Keys.Control | Keys.Shift | Keys.Q), "^Q"));
            Assert.True(Settings.KeyMatchesShortcut(new KeyEventArgs(Keys.Control | Keys.Shift | Keys.D5), "^{%}"));
            Assert.False(Settings.KeyMatchesShortcut(new KeyEventArgs(Keys.Control | Keys.D5), "^{%}"));
        }
    }
}
