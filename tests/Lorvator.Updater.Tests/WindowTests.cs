/*
 * Tests of the updater window. Its title and label follow the UI culture, and starting with no
 * arguments shows a message box instead of going on.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Lorvator.Updater.Tests
{
    public class WindowTests
    {
        [Theory]
        [InlineData("fr-FR", "Mise à jour Lorvator", "Fichier en cours")]
        [InlineData("en-US", "Lorvator Updater", "Current File")]
        [InlineData("", "Lorvator Updater", "Current File")]
        public void WindowShowsTheTextsOfTheUserLanguage(String culture, String title, String label)
        {
            // The empty name gives the invariant culture, which is expected here to show the
            // English texts.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            using (Updater updater = new Updater())
            {
                Assert.Equal(title, updater.Text);
                Assert.Equal(label, updater.Controls["lblCurrentFile"].Text);
            }
        }

        [Fact]
        public void WithoutPackagesAMessageRefusesToStart()
        {
            // Main runs on its own thread because the message box blocks it until the box is
            // closed.
            Thread main = new Thread(() => typeof(Updater).Assembly.EntryPoint.Invoke(null, new object[] { new String[0] }));
            main.Start();
            Form box = null;
            // Polls up to 200 times at 50 ms, ten seconds in all, keeping the last open form
            // found.
            for (int i = 0; i < 200 && box == null; i++)
            {
                Thread.Sleep(50);
                foreach (Form form in Application.OpenForms)
                {
                    box = form;
                }
            }
            Assert.NotNull(box);
            Assert.Equal("Lorvator.Updater.exe", box.Text);
            Assert.Equal("Packages parameter missing or incorrect",
                box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box));
            // Close runs on the form's own thread through BeginInvoke; the join then confirms that
            // Main returned.
            box.BeginInvoke(new Action(box.Close));
            Assert.True(main.Join(10000));
        }
    }
}
