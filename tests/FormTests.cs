/*
 * Exercises the setlist editor's main window end to end. It builds the real form and finds its
 * grid, source box, filter box and status label by their text and layout. It then feeds the form
 * keys, clicks and drags by calling the controls' protected event raisers through reflection.
 * Tests write tab-separated setlist files into a per-instance temporary folder, or serve a page
 * from a loopback PageServer, and check the grid rows or status text that result. Awaited loads
 * only complete while the test pumps the message queue, so waits go through a polling loop with a
 * ten-second limit. Create must run before Show, and Dispose closes the form before deleting the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SetlistEditor.Tests
{
    /// <summary>
    /// Drives the main window as Program creates it, under Xvfb, through its controls alone: the
    /// protected event raisers stand in for the user's keys, mouse and drags. The tests share one
    /// class, so no two windows run side by side, and they keep off the form's message boxes.
    /// </summary>
    public class FormTests : IDisposable
    {
        /// <summary>
        /// The filter box starts with this text, which is what Create uses to tell it apart from
        /// the source box.
        /// </summary>
        private const string Placeholder = "Filter by tag, song, or artist...";

        /// <summary>
        /// A fresh folder per test instance, named by a GUID, so setlist files from different tests
        /// never collide; Dispose deletes it with everything inside.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private Form1 _form;
        private DataGridView _grid;
        private TextBox _sourceBox;
        private TextBox _filterBox;
        private Label _status;

        public FormTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // A test that fails before Create leaves _form null, so then only the folder is
            // removed.
            if (_form != null)
            {
                _form.Close();
                _form.Dispose();
                // One more pump so the close and dispose messages are handled before the next test
                // builds a window.
                Application.DoEvents();
            }

            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The program's message loop would install this context; the awaited web loads post their
        /// endings to it.
        /// </summary>
        private void Create()
        {
            // Installed before the form is constructed, so continuations of loads the form awaits
            // are posted back to this thread and run only when DoEvents pumps.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _form = new Form1();
            // Flattens the whole control tree once, since the controls sit inside containers
            // rather than directly on the form.
            List<Control> controls = AllControls(_form).ToList();
            _grid = controls.OfType<DataGridView>().Single();
            // Single throws unless exactly one control matches, so each lookup also asserts the
            // layout: one text box preset to a web address, one holding the placeholder, one label
            // docked at the bottom.
            _sourceBox = controls.OfType<TextBox>().Single(box => box.Text.StartsWith("https://"));
            _filterBox = controls.OfType<TextBox>().Single(box => box.Text == Placeholder);
            _status = controls.OfType<Label>().Single(label => label.Dock == DockStyle.Bottom);
        }

        /// <summary>
        /// Showing the window starts the quiet load of the source box, so it is set first.
        /// </summary>
        private void Show(string source)
        {
            _sourceBox.Text = source;
            _form.Show();
            // One pump lets the Shown event fire and the load it starts begin.
            Application.DoEvents();
        }

        private void Open()
        {
            Create();
            Show("");
        }

        /// <summary>
        /// Depth-first and pre-order: each child is yielded before its own descendants.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in AllControls(child))
                {
                    yield return inner;
                }
            }
        }

        private static void Raise(Control control, string method, EventArgs args)
        {
            // Finds the non-public instance method whose one parameter has the exact runtime type
            // of args, for example OnKeyDown(KeyEventArgs), and invokes it on the control as if
            // the event had come from Windows Forms itself.
            control.GetType()
                .GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { args.GetType() }, null)
                .Invoke(control, new object[] { args });
        }

        private void PumpUntil(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Checks about every 10 ms, pumping messages in between so awaited loads can finish,
            // and gives up after 10 seconds.
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }

            // Rechecks after the loop so a timeout fails the test, with the status line in the
            // message to show what the form reported instead.
            Assert.True(done(), "Status line: " + _status.Text);
        }

        private void Click(string caption)
        {
            // PerformClick raises Click as a user's click would; Single also asserts that the
            // caption is unique.
            AllControls(_form).OfType<Button>().Single(button => button.Text == caption).PerformClick();
        }

        private void PressCtrlZ()
        {
            Raise(_form, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Z));
        }

        private string WriteSetlist(params string[] lines)
        {
            // A random file name lets one test write several setlists into the same folder.
            string path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Loads songs named by the arguments through the source box, as Enter there does.
        /// </summary>
        private void LoadSongs(params string[] songs)
        {
            // Each song becomes a line "N, empty tag, song, Artist" joined by tabs and numbered
            // from 1, so ("Alpha", "Beta") gives "1\t\tAlpha\tArtist" and "2\t\tBeta\tArtist".
            _sourceBox.Text = WriteSetlist(songs.Select((song, i) => String.Format("{0}\t\t{1}\tArtist", i + 1, song)).ToArray());
            Raise(_sourceBox, "OnKeyDown", new KeyEventArgs(Keys.Return));
        }

        private string[] Songs()
        {
            // Reads only the rows the grid currently holds, so under a filter it returns the
            // visible songs.
            return _grid.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells["Song"].Value).ToArray();
        }

        private void EditCell(int row, string column, string text)
        {
            // Makes the cell current, opens its editor, replaces the text and commits it, as
            // typing into the cell and leaving it would.
            _grid.CurrentCell = _grid.Rows[row].Cells[column];
            _grid.BeginEdit(true);
            _grid.EditingControl.Text = text;
            _grid.EndEdit();
        }

        private Point CellCenter(int row, int column)
        {
            // The rectangle is in grid client coordinates, and the call takes the column before
            // the row.
            Rectangle cell = _grid.GetCellDisplayRectangle(column, row, false);
            return new Point(cell.X + cell.Width / 2, cell.Y + cell.Height / 2);
        }

        private void ClickCell(int row, string column)
        {
            Point point = CellCenter(row, _grid.Columns[column].Index);
            // The same left-button args feed down, up and click, so all three events agree on the
            // position.
            MouseEventArgs press = new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0);
            Raise(_grid, "OnMouseDown", press);
            Raise(_grid, "OnMouseUp", press);
            Raise(_grid, "OnMouseClick", press);
        }

        private DragEventArgs DragAt(Point clientPoint)
        {
            // DragEventArgs carries screen coordinates, so the client point is converted; Move is
            // both allowed and requested.
            Point screen = _grid.PointToScreen(clientPoint);
            return new DragEventArgs(new DataObject(0), 1, screen.X, screen.Y, DragDropEffects.Move, DragDropEffects.Move);
        }

        [Fact]
        public void Start_LoadsTheLocalSetlist_AndTheQuietWebLoadKeepsEditsMadeBeforeIt()
        {
            // Constructing the form reads setlist.txt beside the test binaries, so the file is
            // written there first and deleted in finally so later tests start without it.
            string local = Path.Combine(AppContext.BaseDirectory, "setlist.txt");
            File.WriteAllLines(local, new[] { "1\t\tAlpha\tOne", "2\t\tBeta\tTwo" });
            try
            {
                using (PageServer server = new PageServer("<pre>1\t\tFrom The Web\tSomeone</pre>"))
                {
                    Create();
                    Assert.StartsWith("Loaded the local file (2 songs).", _status.Text);

                    // Form1's own Shown handler, added first, has started the web load by now.
                    _form.Shown += delegate { Click("+ Add Song"); };
                    Show(server.Address);

                    // The web result arrives after the song was added, so the form keeps the
                    // three-row list instead of replacing it with the single web song.
                    PumpUntil(() => _status.Text.Contains("your edits were kept"));
                    Assert.Equal(new[] { "Alpha", "Beta", "New Song" }, Songs());
                }
            }
            finally
            {
                File.Delete(local);
            }
        }

        [Fact]
        public void F5_LoadsTheWebPageNamedInTheSourceBox()
        {
            // The page escapes the ampersand as an entity, which must be decoded, and numbers its
            // second song 999.
            using (PageServer server = new PageServer("<pre>1\tOPEN\tSalt &amp; Stone\tRiver Hale\n999\t\tPaper Boats\tJune</pre>"))
            {
                Open();
                // A local list is loaded first, so the check shows that F5 replaces it.
                LoadSongs("Old");
                _sourceBox.Text = server.Address;

                Raise(_form, "OnKeyDown", new KeyEventArgs(Keys.F5));

                PumpUntil(() => _status.Text.StartsWith("Loaded the master from the web (2 songs)."));
                Assert.Equal(new[] { "Salt & Stone", "Paper Boats" }, Songs());
                // The row numbered 999 on the page is the one read as unfinished.
                Assert.Equal(true, _grid.Rows[1].Cells["Unfinished"].Value);
            }
        }

        [Fact]
        public void SourceBox_LoadsAQuotedFilePath_AndAFileWithNoRowsKeepsTheList()
        {
            // A file whose only line is not a setlist row.
            string empty = WriteSetlist("no setlist rows here");
            Create();
            // The path is wrapped in double quotes, which must be stripped for the file to load.
            _sourceBox.Text = "\"" + WriteSetlist("1\tOPEN\tAlpha\tOne", "999\t\tBeta\tTwo") + "\"";
            Raise(_sourceBox, "OnKeyDown", new KeyEventArgs(Keys.Return));
            Assert.Equal(new[] { "Alpha", "Beta" }, Songs());
            Assert.StartsWith("Loaded the local file (2 songs).", _status.Text);

            // The quiet load when the window is shown reports on the status line alone.
            Show(empty);

            // Showing the window loads the empty file; it has no rows, so the status line reports
            // the failure and the grid keeps the two songs loaded before.
            PumpUntil(() => _status.Text.StartsWith("Could not load"));
            Assert.Contains("The current list is unchanged.", _status.Text);
            Assert.Equal(new[] { "Alpha", "Beta" }, Songs());
        }

        [Fact]
        public void AddSong_ClearsTheFilterAndSelectsTheNewRow()
        {
            Open();
            LoadSongs("Alpha", "Beta");
            // A filter that hides Alpha, so the check below shows that adding a song clears it.
            _filterBox.Text = "beta";

            Click("+ Add Song");

            // The placeholder coming back shows the filter was cleared, and the new row is the
            // third of the full list.
            Assert.Equal(Placeholder, _filterBox.Text);
            Assert.Equal(new[] { "Alpha", "Beta", "New Song" }, Songs());
            DataGridViewRow selected = Assert.Single(_grid.SelectedRows.Cast<DataGridViewRow>());
            Assert.Equal("New Artist", selected.Cells["Artist"].Value);
            Assert.Equal(2, selected.Index);
        }

        [Fact]
        public void DeleteKey_DeletesTheSelectedSongs_AndNeverRowsHiddenByTheFilter()
        {
            Open();
            LoadSongs("Red One", "Blue Two", "Red Three", "Blue Four", "Red Five");
            // With "red" the grid shows Red One, Red Three and Red Five, so rows 0 and 2 are Red
            // One and Red Five; deleting them leaves Red Three visible and the Blue songs
            // untouched.
            _filterBox.Text = "red";
            _grid.ClearSelection();
            _grid.Rows[0].Selected = true;
            _grid.Rows[2].Selected = true;

            Raise(_grid, "OnKeyDown", new KeyEventArgs(Keys.Delete));

            Assert.Equal(new[] { "Red Three" }, Songs());
            _filterBox.Text = "";
            Assert.Equal(new[] { "Blue Two", "Red Three", "Blue Four" }, Songs());
        }

        [Fact]
        public void EditingCells_ChangesTheList()
        {
            Open();
            LoadSongs("Alpha", "Beta");

            // Changes the song, tag and artist of Alpha, then toggles the Unfinished box of Beta
            // by clicking it.
            EditCell(0, "Song", "Zebra");
            EditCell(0, "Tag", "OPEN");
            EditCell(0, "Artist", "Someone");
            ClickCell(1, "Unfinished");
            // Mono commits a toggled check box when the user moves on to another cell.
            _grid.CurrentCell = _grid.Rows[0].Cells["Song"];

            // The filter rebuilds the grid from the list, so it shows what the edits stored.
            _filterBox.Text = "zebra";
            DataGridViewRow edited = Assert.Single(_grid.Rows.Cast<DataGridViewRow>());
            Assert.Equal("OPEN", edited.Cells["Tag"].Value);
            Assert.Equal("Someone", edited.Cells["Artist"].Value);
            _filterBox.Text = "beta";
            Assert.Equal(true, Assert.Single(_grid.Rows.Cast<DataGridViewRow>()).Cells["Unfinished"].Value);
        }

        [Fact]
        public void CtrlZ_UndoesOneChangeAStep_AndKeepsAtMostAHundredSteps()
        {
            Open();
            LoadSongs("Alpha");
            // The Undo button's Enabled state shows whether any undo step remains.
            Button undo = AllControls(_form).OfType<Button>().Single(button => button.Text == "Undo");
            _form.ActiveControl = _grid;

            EditCell(0, "Song", "Zebra");
            PressCtrlZ();
            Assert.Equal(new[] { "Alpha" }, Songs());
            // One edit and one undo leave the history empty again.
            Assert.False(undo.Enabled);

            // 101 additions go past the 100-step limit, so after 100 undos the oldest addition
            // survives: the list holds Alpha and one New Song, and Undo is disabled.
            for (int i = 0; i < 101; i++)
            {
                Click("+ Add Song");
            }

            _form.ActiveControl = _grid;
            for (int i = 0; i < 100; i++)
            {
                PressCtrlZ();
            }

            Assert.Equal(new[] { "Alpha", "New Song" }, Songs());
            Assert.False(undo.Enabled);
        }

        [Fact]
        public void Filter_MatchesTagSongOrArtist_IgnoringCase()
        {
            Open();
            // "lantern" matches both artists despite case, "open" only Morning's tag, and "SALT"
            // only one song title.
            _sourceBox.Text = WriteSetlist("1\tOPEN\tMorning\tThe Lanterns", "2\t\tSalt\tRiver", "3\tEND\tTrain\tLANTERNS BAND");
            Raise(_sourceBox, "OnKeyDown", new KeyEventArgs(Keys.Return));

            _form.ActiveControl = _filterBox;
            // Focusing the filter box clears the placeholder, leaving it empty.
            Assert.Equal("", _filterBox.Text);
            _filterBox.Text = "lantern";
            Assert.Equal(new[] { "Morning", "Train" }, Songs());
            _filterBox.Text = "open";
            Assert.Equal(new[] { "Morning" }, Songs());
            _filterBox.Text = "SALT";
            Assert.Equal(new[] { "Salt" }, Songs());

            _filterBox.Text = "";
            _form.ActiveControl = _grid;
            // Leaving the box while it is empty restores the placeholder, and all three rows show
            // again.
            Assert.Equal(Placeholder, _filterBox.Text);
            Assert.Equal(3, Songs().Length);
        }

        [Fact]
        public void DraggingARowHeader_MovesTheSongAboveTheDropRow_EvenUnderAFilter()
        {
            Open();
            LoadSongs("Red A", "Blue B", "Red C", "Blue D", "Red E");
            _filterBox.Text = "red";
            Rectangle first = _grid.GetRowDisplayRectangle(0, false);

            // A press at x = 5, inside the row header and halfway down row 0, picks Red A as the
            // dragged song.
            Raise(_grid, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, first.Y + first.Height / 2, 0));
            // Dropping on visible row 2, Red E, moves Red A above Red E in the full list, so it
            // lands after Blue D and not just after Red C.
            Raise(_grid, "OnDragDrop", DragAt(CellCenter(2, _grid.Columns["Song"].Index)));

            Assert.Equal(new[] { "Red C", "Red A", "Red E" }, Songs());
            _filterBox.Text = "";
            Assert.Equal(new[] { "Blue B", "Red C", "Blue D", "Red A", "Red E" }, Songs());
        }

        [Fact]
        public void DraggingNearTheGridEdges_ScrollsOneRowAtATime()
        {
            Open();
            // Forty rows, more than fit in the grid, so it can scroll.
            LoadSongs(Enumerable.Range(1, 40).Select(i => "Song " + i).ToArray());
            Assert.Equal(0, _grid.FirstDisplayedScrollingRowIndex);

            // A drag point 5 pixels above the bottom edge scrolls down exactly one row; 5 pixels
            // below the top then scrolls back one.
            Raise(_grid, "OnDragOver", DragAt(new Point(5, _grid.Height - 5)));
            Assert.Equal(1, _grid.FirstDisplayedScrollingRowIndex);

            Raise(_grid, "OnDragOver", DragAt(new Point(5, 5)));
            Assert.Equal(0, _grid.FirstDisplayedScrollingRowIndex);
        }
    }
}
