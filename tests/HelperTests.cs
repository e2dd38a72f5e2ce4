/*
 * Checks the helpers that work without downloads: messages saved between loads, the text formats
 * for sizes and times, and the message dialog, which runs on its own STA thread while the test
 * drives it through Invoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ElneRel.Helpers;
using ElneRel.Models;
using Xunit;

namespace ElneRel.Tests
{
    public class HelperTests
    {
        [Fact]
        public void MessagesAreKeptBetweenRuns()
        {
            using (new ProgramFolders())
            {
                var helper = MessagesHelper.Load();
                // ProgramFolders has removed any saved messages, so the first Load finds no
                // rotating messages.
                Assert.Empty(helper.Messages.RotatingMessages);

                helper.Messages = new Messages { WelcomeMessage = "Welcome", RotatingMessages = new List<string> { "First", "Second" }, Delay = 2, ShowTime = 5 };
                // The test expects this second assignment, with no rotating messages, to be
                // ignored, so the first welcome text remains.
                helper.Messages = new Messages { WelcomeMessage = "Blank", RotatingMessages = new List<string>() };
                Assert.Equal("Welcome", helper.Messages.WelcomeMessage);

                // A fresh Load must read back from disk the values from the first assignment.
                var loaded = MessagesHelper.Load().Messages;
                Assert.Equal("Welcome", loaded.WelcomeMessage);
                Assert.Equal(new[] { "First", "Second" }, loaded.RotatingMessages);
                Assert.Equal(2, loaded.Delay);
                Assert.Equal(5, loaded.ShowTime);
            }
        }

        [Fact]
        public void ConvertSizeTakesTheUnitOfItsRange()
        {
            // The invariant culture fixes the decimal point, so the expected strings compare
            // exactly.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            // Each size takes the largest unit it reaches, shown with two decimals: 1536 / 1024
            // gives 1.50 KB. A value of 2^50 is past TB and gives an empty string, as does a
            // negative value.
            Assert.Equal("1023.00 bytes", SizeHelper.ConvertSize(1023));
            Assert.Equal("1.50 KB", SizeHelper.ConvertSize(1536));
            Assert.Equal("1.50 MB", SizeHelper.ConvertSize(1572864));
            Assert.Equal("1.00 GB", SizeHelper.ConvertSize(1L << 30));
            Assert.Equal("1023.00 TB", SizeHelper.ConvertSize(1023L << 40));
            Assert.Equal("", SizeHelper.ConvertSize(1L << 50));
            Assert.Equal("", SizeHelper.ConvertSize(-1));
        }

        [Fact]
        public void ToReadableStringShowsHoursOrMinutesInSingularAndPlural()
        {
            Assert.Equal("1 hour, 1 minute", TimeHelper.ToReadableString(TimeSpan.FromMinutes(61)));
            Assert.Equal("200 hours, 30 minutes", TimeHelper.ToReadableString(TimeSpan.FromHours(200.5)));
            // 200.5 hours is still shown in digits, but 201 hours is expected as dashes in place
            // of the numbers.
            Assert.Equal("\u2014 hours, \u2014 minutes", TimeHelper.ToReadableString(TimeSpan.FromHours(201)));
            // Under an hour the text shows minutes and seconds; zero minutes stays plural.
            Assert.Equal("1 minute, 1 second", TimeHelper.ToReadableString(TimeSpan.FromSeconds(61)));
            Assert.Equal("0 minutes, 30 seconds", TimeHelper.ToReadableString(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void MessageDialogShowsTheServersMessageUntilItsButtonIsPressed()
        {
            var result = DialogResult.None;
            var thread = new Thread(() => result = Dialogs.MessageBox.MessageBox.ShowDialog(
                "Unknown purchase code", "The purchase code is not known.", "OK", SystemIcons.Information.ToBitmap()));
            // ShowDialog blocks, and Windows Forms dialogs need an STA thread, so the dialog gets
            // its own thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            TestProduct.WaitFor(() => Application.OpenForms.Count > 0);
            var form = Application.OpenForms[0];
            // The controls are read and clicked through Invoke, on the dialog's own thread; they
            // sit inside the form's first container control.
            form.Invoke(new Action(() =>
            {
                Assert.Equal("Unknown purchase code", form.Text);
                var controls = form.Controls[0].Controls.Cast<Control>().ToList();
                Assert.Contains(controls, c => c is Label && c.Text == "The purchase code is not known.");
                Assert.Contains(controls, c => c is PictureBox && ((PictureBox)c).Image != null);
                controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            }));

            // The 10 s join fails the test if clicking OK does not close the dialog.
            Assert.True(thread.Join(10000));
            Assert.Equal(DialogResult.OK, result);
        }
    }
}
