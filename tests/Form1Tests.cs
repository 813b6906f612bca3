/*
 * Drives Form1 end to end in a real window. Each test builds a temporary skin folder holding an
 * abc.ski text file and .dat data files, then runs the form on an STA thread. The modal open
 * dialog is answered by a timer that ticks inside the dialog's own message loop. Afterwards the
 * tests check the status bar, progress bar and text box, and compare the files written into gifs
 * byte for byte with the blocks they were cut from.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Skin2Gif.Tests
{
    // Runs Form1 in a real window (under Xvfb) and answers Mono's modal OpenFileDialog from a
    // timer. The handler changes the current folder, so every path here is absolute.
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per test instance keeps runs from sharing a folder, because Dispose deletes
        /// this whole tree recursively.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "skin2gif-" + Guid.NewGuid().ToString("N"));
        readonly string skinDir;
        readonly string gifs;
        /// <summary>
        /// Captured at construction, before any test lets the handler move the process's current
        /// folder.
        /// </summary>
        readonly string startDir = Directory.GetCurrentDirectory();

        public Form1Tests()
        {
            skinDir = Path.Combine(root, "skin");
            // Not created here, because an existing gifs folder makes the form refuse to extract.
            gifs = Path.Combine(skinDir, "gifs");
            Directory.CreateDirectory(skinDir);
        }

        // The handler leaves the process in the skin folder; the next test needs a folder that exists.
        public void Dispose()
        {
            Directory.SetCurrentDirectory(startDir);
            Directory.Delete(root, true);
        }

        // Runs the body on its own STA thread; a hung window fails the test instead of blocking CI.
        static void OnUiThread(Action body)
        {
            // Filled on the worker thread and rethrown on the test thread, because an exception on
            // a background thread would never reach xUnit.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
            });
            // As a background thread, a window that never closes cannot keep the test process
            // alive once Join gives up.
            thread.IsBackground = true;
            // WinForms windows and dialogs need a single-threaded apartment, and the state must be
            // set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000), "the window did not finish within a minute");
            // Capture keeps the original stack trace, so an Assert failing inside body reports its
            // own line.
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        static void WithForm(Action<Form1> body)
        {
            OnUiThread(() =>
            {
                // The using block disposes the form even when body throws; in that case Close is
                // skipped and the exception travels to OnUiThread.
                using (var form = new Form1())
                {
                    form.Show();
                    body(form);
                    form.Close();
                }
            });
        }

        // Once a form that fits is open, hands it to act; the caller's next blocking call runs the
        // message loop that the timer ticks in.
        static void WhenOpen(Func<Form, bool> fits, Action<Form> act)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The fits predicate chooses among every open form; for example, f != form picks
                // the dialog rather than the main window.
                Form found = Application.OpenForms.Cast<Form>().FirstOrDefault(fits);
                if (found == null)
                    return;
                // Stopping before act keeps act to a single run, even if act pumps messages and
                // another tick arrives.
                timer.Stop();
                act(found);
            };
            timer.Start();
        }

        // Clicks "Открыть скин" and answers the dialog: "Open" with the path, or "Cancel" for null.
        static void OpenSkin(Form1 form, string path)
        {
            // The timer must be armed before the click, because PerformClick blocks in the modal
            // dialog until this handler closes it.
            WhenOpen(f => f != form, dialog =>
            {
                Button open = dialog.Controls.OfType<Button>().Single(b => b.Text == "Open");
                if (path == null)
                {
                    dialog.Controls.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick();
                    return;
                }
                // The filename box is the ComboBox on the same row as Open. A full path is typed,
                // so the dialog's starting folder does not matter.
                dialog.Controls.OfType<ComboBox>().Single(c => c.Top == open.Top).Text = path;
                open.PerformClick();
            });
            // Returns only after the dialog has closed and the menu handler has finished its work.
            form.MenuItem1.PerformClick();
        }

        string WriteSkin(params string[] lines)
        {
            // Every test uses the base name abc, and its data files are named abc.dat and
            // abc9.dat, for example, next to it.
            string path = Path.Combine(skinDir, "abc.ski");
            File.WriteAllLines(path, lines);
            return path;
        }

        static byte[] Block(string head, int seed)
        {
            // Block("GIF89a", 0) gives 6 header bytes followed by 0..255, 262 bytes in all. A seed
            // XORs each byte, so blocks with different seeds differ.
            return Encoding.ASCII.GetBytes(head).Concat(Enumerable.Range(0, 256).Select(b => (byte)(b ^ seed))).ToArray();
        }

        [Fact]
        public void StartShowsMainWindowWithMenu()
        {
            string title = null, menu = null;
            bool visible = false;
            OnUiThread(() =>
            {
                WhenOpen(f => f is Form1, form =>
                {
                    title = form.Text;
                    visible = form.Visible;
                    // Joining with "|" checks order, text and & access keys in one comparison.
                    menu = string.Join("|", form.Menu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
                    form.Close();
                });
                // Main blocks in its message loop until the form closes, and the timer armed above
                // ticks inside that loop.
                Form1.Main();
            });
            Assert.True(visible);
            Assert.Equal("Skin to gif", title);
            Assert.Equal("О&ткрыть скин|О &программе", menu);
        }

        [Fact]
        public void AboutShowsTextAndSecondClickHidesIt()
        {
            WithForm(form =>
            {
                form.MenuItem2.PerformClick();
                Assert.True(form.TextBox1.Visible);
                Assert.StartsWith("Распаковывает все .gif и .jpg файлы", form.TextBox1.Text);
                form.MenuItem2.PerformClick();
                Assert.False(form.TextBox1.Visible);
            });
        }

        [Fact]
        public void OpenSkinExtractsEveryImageByteForByte()
        {
            // Distinct headers and seeds make any mix-up between entries show in the byte
            // comparison.
            byte[] gif = Block("GIF89a", 0), jpg = Block("\xFF\xD8\xFF\xE0", 0x5A), second = Block("GIF87a", 0xA5);
            File.WriteAllBytes(Path.Combine(skinDir, "abc.dat"), gif.Concat(jpg).ToArray());
            File.WriteAllBytes(Path.Combine(skinDir, "abc2.dat"), new byte[] { 1, 2, 3, 4, 5, 6, 7 }.Concat(second).ToArray());
            // The test expects the first line to be skipped. It then expects pic and photo to be
            // cut back to back from abc.dat, and two to be cut from abc2.dat past its 7 filler
            // bytes, each named .gif or .jpg by its header.
            string skin = WriteSkin(
                "1 header line",
                "5 pic 0 " + gif.Length + " 0",
                "5 photo " + gif.Length + " " + jpg.Length + " 0",
                "5 two 7 " + second.Length + " 2");

            WithForm(form =>
            {
                OpenSkin(form, skin);
                Assert.Equal("==>  3 файлов извлечено.", form.StatusBar.Text);
                // A second skin in the same window starts its progress bar again.
                int progress = form.ProgressBar.Value;
                // Removing gifs avoids the refusal path, so an equal final value shows the bar
                // restarted instead of counting on from the first run.
                Directory.Delete(gifs, true);
                OpenSkin(form, skin);
                Assert.Equal(progress, form.ProgressBar.Value);
            });

            Assert.Equal(gif, File.ReadAllBytes(Path.Combine(gifs, "pic.gif")));
            Assert.Equal(jpg, File.ReadAllBytes(Path.Combine(gifs, "photo.jpg")));
            Assert.Equal(second, File.ReadAllBytes(Path.Combine(gifs, "two.gif")));
            Assert.Equal(3, Directory.GetFiles(gifs).Length);
        }

        [Fact]
        public void OpenSkinWithGifsPresentAsksToRemoveItAndWritesNothing()
        {
            File.WriteAllBytes(Path.Combine(skinDir, "abc.dat"), Block("GIF89a", 0));
            string skin = WriteSkin("5 pic 0 10 0");
            // An empty gifs folder is enough to trigger the refusal.
            Directory.CreateDirectory(gifs);

            WithForm(form =>
            {
                OpenSkin(form, skin);
                Assert.True(form.TextBox1.Visible);
                Assert.Equal("Удалите сущестующий каталог gifs, и повторите.", form.TextBox1.Text);
            });

            // Still empty means the refusal came before any file was written.
            Assert.Empty(Directory.GetFileSystemEntries(gifs));
        }

        [Fact]
        public void CancelledDialogLeavesBlankForm()
        {
            File.WriteAllBytes(Path.Combine(skinDir, "abc.dat"), Block("GIF89a", 0));
            string skin = WriteSkin("5 pic 0 10 0");

            WithForm(form =>
            {
                // A successful open followed by About puts text on screen. The cancelled open must
                // then clear the text box, progress bar and status bar.
                OpenSkin(form, skin);
                form.MenuItem2.PerformClick();
                OpenSkin(form, null);
                Assert.False(form.TextBox1.Visible);
                Assert.Equal("", form.TextBox1.Text);
                Assert.False(form.ProgressBar.Visible);
                Assert.Equal("", form.StatusBar.Text);
            });
        }

        [Fact]
        public void FailedExtractionReleasesTheSkin()
        {
            // The word zero is not a number, so reading the offset fails, and the exception is
            // expected to surface through the dialog to this click.
            string skin = WriteSkin("5 pic zero 10 0");

            WithForm(form => Assert.Throws<InvalidCastException>(() => OpenSkin(form, skin)));

            // Only a closed reader lets the skin be opened alone again.
            using (new FileStream(skin, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }

        [Fact]
        public void EntriesLeadingOutsideTheFoldersAreSkipped()
        {
            File.WriteAllBytes(Path.Combine(skinDir, "abc.dat"), Block("GIF89a", 0));
            File.WriteAllBytes(Path.Combine(root, "out.dat"), Block("GIF89a", 1));
            // "abc" + "/../../out" + ".dat" resolves to root/out.dat once the folder abc exists.
            Directory.CreateDirectory(Path.Combine(skinDir, "abc"));
            // ../x tries to leave gifs by name, /../../out tries to reach root/out.dat through the
            // data suffix, and 9 names a data file that does not exist; only ok should be written.
            string skin = WriteSkin(
                "5 ../x 0 10 0",
                "5 y 0 10 /../../out",
                "5 ok 0 10 0",
                "5 lost 0 10 9");

            // None of these entries may throw.
            WithForm(form => OpenSkin(form, skin));

            Assert.False(File.Exists(Path.Combine(skinDir, "x.gif")));
            Assert.Equal(new[] { Path.Combine(gifs, "ok.gif") }, Directory.GetFiles(gifs));
            // A missing data file is neither created nor extracted.
            Assert.False(File.Exists(Path.Combine(skinDir, "abc9.dat")));
        }
    }
}
