/*
 * Checks how Program.Main starts the client: the navigation buttons built from the pages and their
 * order, switching pages by name, and refusing --remove-autostart outside Program Files with a
 * message and exit code 1, without opening a window. Descendants is the control walk that the
 * other test files use to find buttons, text boxes and combo boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BelsaNo.Tests
{
    public class ClientStartTests
    {
        [Fact]
        public void ProgramShowsTheClientWithNavigationBuiltFromItsPages()
        {
            using (var client = ClientSession.Start())
            {
                // Only buttons with a navigation icon count, so other TerminalButtons in the
                // window are left out.
                var names = client.Read(w => Descendants(w).OfType<TerminalButton>()
                    .Where(b => b.NavigationIcon != null).Select(b => b.AccessibleName).ToList());
                Assert.Equal(new[] { "Обзор", "Подключение", "Исключения", "История", "Скорость", "Обновления" }, names);
                Assert.True(client.Read(w => w.Visible));
                client.Click("Исключения");
                Assert.Equal("Исключения", client.Read(w => Descendants(w).OfType<TabControl>().First().SelectedTab.Text));
            }
        }

        [Fact]
        public void RemoveAutostartOutsideProgramFilesFailsWithItsMessageAndOpensNoWindow()
        {
            var error = new System.IO.StringWriter();
            var console = Console.Error;
            // Standard error is redirected and restored in finally, so a failed assertion cannot
            // leave the test runner writing into the StringWriter.
            Console.SetError(error);
            try { Assert.Equal(1, Program.Main(new[] { "--remove-autostart" })); }
            finally { Console.SetError(console); }
            Assert.Equal("Автозапуск доступен после установки NOx > в Program Files.", error.ToString().Trim());
            Assert.Empty(Application.OpenForms.OfType<ClientWindow>());
        }

        /// <summary>
        /// Depth-first and lazy: each child comes before its own descendants, the root itself is
        /// never yielded, and callers enumerate it on the UI thread inside Read or Do.
        /// </summary>
        internal static IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in Descendants(child)) yield return inner;
            }
        }
    }
}
