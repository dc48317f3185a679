/*
 * A setlist editor window that keeps the master list of songs in _allRows and shows it in a grid.
 * The grid is only a view: RefreshGrid rebuilds it from _allRows after every change, applies the
 * search filter, and stores each SetlistRow in its grid row's Tag. Grid edits, drag reordering,
 * adds and deletes all write back to _allRows. Before each change, a deep copy of the list is
 * pushed onto a bounded undo stack. At startup the form loads a nearby setlist.txt if one exists,
 * then loads the toolbar source once the window is shown; that silent load yields to any edits
 * made in the meantime. The list is written out through SetlistFile, either shown in a dialog or
 * saved to disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace SetlistEditor
{
    public class Form1 : Form
    {
        /// <summary>
        /// Filtering compares the box text with this exact string, so text equal to the placeholder
        /// always counts as an empty filter, even if the user typed it.
        /// </summary>
        private const string FilterPlaceholder = "Filter by tag, song, or artist...";

        /// <summary>
        /// The master list, in setlist order; everything shown, exported or saved comes from here.
        /// The grid may show only a filtered subset of it.
        /// </summary>
        private readonly List<SetlistRow> _allRows = new List<SetlistRow>();
        private readonly DataGridView _grid = new DataGridView();
        private readonly TextBox _filterBox = new TextBox();
        private readonly Label _pathLabel = new Label();
        /// <summary>
        /// Ticks only while a row drag is in progress (started and stopped around DoDragDrop), so
        /// the grid keeps scrolling near an edge even when the mouse is held still.
        /// </summary>
        private readonly Timer _autoScrollTimer = new Timer { Interval = 40 };
        private readonly ToolTip _toolTips = new ToolTip();
        /// <summary>
        /// Each entry is a full deep copy of _allRows taken before one change; the last element is
        /// the newest, and Undo pops from the end.
        /// </summary>
        private readonly List<List<SetlistRow>> _undoStack = new List<List<SetlistRow>>();
        private Button _btnLoad = new Button();
        private Button _btnUndo = new Button();
        private readonly TextBox _sourceBox = new TextBox();
        private string _status = "";
        /// <summary>
        /// State captured when a cell edit begins. It is pushed to the undo stack only if the edit
        /// actually changes a value, and is cleared when the edit ends.
        /// </summary>
        private List<SetlistRow> _pendingEditSnapshot;
        /// <summary>
        /// Grid row index of the row whose header was pressed; -1 means no drag is armed.
        /// </summary>
        private int _dragRowIndex = -1;
        private string _filePath;
        /// <summary>
        /// Set while RefreshGrid repopulates the grid, so the cell events raised by filling rows
        /// are not taken as user edits or undo points.
        /// </summary>
        private bool _suppressEvents;
        private const int MaxUndoSteps = 100;
        /// <summary>
        /// Guards LoadSourceAsync against overlapping loads from the button, Enter, F5 and the
        /// startup Shown handler.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set by any change to the list and cleared by a load or a save. A silent startup web load
        /// checks it so that it does not overwrite work already done.
        /// </summary>
        private bool _userEdited;
        private IContainer components;

        // Keep the latest drag position so the auto-scroller can re-check it every tick.
        private Point _lastDragScreenPoint;

        // Master-list palette.
        private static readonly Color BgColor = Color.FromArgb(243, 244, 246);
        private static readonly Color PanelColor = Color.White;
        private static readonly Color BorderColor = Color.FromArgb(226, 232, 240);
        private static readonly Color HeaderColor = Color.FromArgb(30, 41, 59);
        private static readonly Color TextColor = Color.FromArgb(15, 23, 42);
        private static readonly Color MutedTextColor = Color.FromArgb(100, 116, 139);
        private static readonly Color AltRowColor = Color.FromArgb(248, 250, 252);
        private static readonly Color SelectionColor = Color.FromArgb(219, 234, 254);
        private static readonly Font BaseFont = new Font("Segoe UI", 9.5f);
        // Shared by every border paint, so repainting creates no new graphics handles.
        private static readonly Pen BorderPen = new Pen(BorderColor);

        /// <summary>
        /// Runs in order: the designer container and size, then the controls, then an attempt at a
        /// local setlist.txt. The toolbar source is loaded later, in the Shown handler.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            BuildUi();
            AutoLocateAndLoad();

            // Once the window is up, pull the source shown in the toolbar
            // (web address or file path) so double-clicking the exe is enough.
            Shown += async (_, __) => await LoadSourceAsync(false);
        }

        /// <summary>
        /// Builds the toolbar, the search row, the hint and the status label, sets up the grid
        /// columns, and wires every event handler. Nothing is loaded here.
        /// </summary>
        private void BuildUi()
        {
            Text = "Orchid's Setlist Editor";
            MinimumSize = new Size(1040, 420);
            BackColor = BgColor;
            Font = BaseFont;

            Panel toolbar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 52,
                BackColor = PanelColor,
                Padding = new Padding(10, 8, 10, 8)
            };
            toolbar.Paint += delegate(object sender, PaintEventArgs e)
            {
                // Draws a one-pixel line along the bottom edge as the toolbar's divider, reusing
                // the shared pen.
                e.Graphics.DrawLine(BorderPen, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1);
            };

            // Left side: edit actions.
            FlowLayoutPanel leftFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight
            };

            Button addButton = CreateButton("+ Add Song", Color.White, TextColor, BorderColor, BgColor);
            addButton.Click += delegate { AddNewRow(); };
            Button deleteButton = CreateButton("Delete Selected Song", Color.White, TextColor, BorderColor, BgColor);
            deleteButton.Click += delegate { DeleteSelectedRows(); };
            // Replaces the Button created by the field initializer, so every later use of _btnUndo
            // refers to this toolbar instance. It starts disabled because the undo stack is empty.
            _btnUndo = CreateButton("Undo", Color.White, TextColor, BorderColor, BgColor);
            _btnUndo.Enabled = false;
            _btnUndo.Click += delegate { Undo(); };
            _toolTips.SetToolTip(_btnUndo, "Undo the last change (Ctrl+Z)");

            leftFlow.Controls.Add(addButton);
            leftFlow.Controls.Add(deleteButton);
            leftFlow.Controls.Add(_btnUndo);

            // Middle: the source to load the master list from.
            leftFlow.Controls.Add(CreateToolbarGap());

            // Also replaces the field-initialized button; LoadSourceAsync disables it and swaps
            // its caption while a load is running.
            _btnLoad = CreateButton("Load", HeaderColor, Color.White, HeaderColor, Color.FromArgb(51, 65, 85));
            _btnLoad.Click += async delegate { await LoadSourceAsync(true); };
            leftFlow.Controls.Add(_btnLoad);

            Panel sourcePanel = new Panel
            {
                Width = 320,
                Height = 34,
                BackColor = Color.White,
                Margin = new Padding(0, 0, 8, 0),
                Padding = new Padding(8, 8, 8, 8)
            };
            sourcePanel.Paint += delegate(object sender, PaintEventArgs e)
            {
                e.Graphics.DrawRectangle(BorderPen, 0, 0, sourcePanel.Width - 1, sourcePanel.Height - 1);
            };
            _sourceBox.BorderStyle = BorderStyle.None;
            _sourceBox.Dock = DockStyle.Fill;
            _sourceBox.Font = BaseFont;
            _sourceBox.ForeColor = TextColor;
            _sourceBox.Text = "https://songbook.example/p/setlist.html";
            // Enter in the source box starts an interactive load; suppressing the key press keeps
            // the key from being passed on as typed input.
            _sourceBox.KeyDown += async delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    await LoadSourceAsync(true);
                }
            };
            sourcePanel.Controls.Add(_sourceBox);
            leftFlow.Controls.Add(sourcePanel);

            leftFlow.Controls.Add(CreateToolbarGap());

            Button showOutputButton = CreateButton("Show Output", Color.White, TextColor, BorderColor, BgColor);
            showOutputButton.Click += delegate { ShowOutput(); };
            leftFlow.Controls.Add(showOutputButton);

            Button saveOutputButton = CreateButton("Save Output...", Color.White, TextColor, BorderColor, BgColor);
            saveOutputButton.Click += delegate { SaveOutput(); };
            leftFlow.Controls.Add(saveOutputButton);

            toolbar.Controls.Add(leftFlow);

            // Secondary row: search.
            Panel searchRow = new Panel
            {
                Dock = DockStyle.Top,
                Height = 48,
                BackColor = BgColor,
                Padding = new Padding(10, 8, 10, 8)
            };

            Panel searchBox = new Panel
            {
                Dock = DockStyle.Left,
                Width = 340,
                BackColor = Color.White,
                Padding = new Padding(10, 6, 10, 6)
            };
            searchBox.Paint += delegate(object sender, PaintEventArgs e)
            {
                e.Graphics.DrawRectangle(BorderPen, 0, 0, searchBox.Width - 1, searchBox.Height - 1);
            };
            _filterBox.BorderStyle = BorderStyle.None;
            _filterBox.Dock = DockStyle.Fill;
            _filterBox.Font = BaseFont;
            _filterBox.ForeColor = MutedTextColor;
            // The box starts out showing the gray placeholder; FilterBox_Enter and FilterBox_Leave
            // swap it in and out as focus changes.
            _filterBox.Text = FilterPlaceholder;
            _filterBox.Enter += FilterBox_Enter;
            _filterBox.Leave += FilterBox_Leave;
            // Every keystroke in the filter box rebuilds the grid. This includes the programmatic
            // resets to the placeholder in AddNewRow and ApplyRows.
            _filterBox.TextChanged += delegate { RefreshGrid(); };
            searchBox.Controls.Add(_filterBox);
            searchRow.Controls.Add(searchBox);

            Label hint = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                BackColor = BgColor,
                ForeColor = MutedTextColor,
                Font = new Font(BaseFont.FontFamily, 8.5f, FontStyle.Italic),
                Padding = new Padding(10, 4, 0, 0),
                Text = "Load a web address or a local file path, then edit. Drag rows by the row header to reorder. Check 'Unfinished' for songs not ready for the set (exported as 999). F5 reloads the same source."
            };

            _pathLabel.Dock = DockStyle.Bottom;
            _pathLabel.Height = 28;
            _pathLabel.AutoEllipsis = true;
            _pathLabel.BackColor = PanelColor;
            _pathLabel.ForeColor = MutedTextColor;
            _pathLabel.Padding = new Padding(10, 6, 0, 0);
            _pathLabel.Text = "";
            _pathLabel.Paint += delegate(object sender, PaintEventArgs e)
            {
                e.Graphics.DrawLine(BorderPen, 0, 0, _pathLabel.Width, 0);
            };

            // With KeyPreview on, the form sees Ctrl+Z and F5 before the focused control does, so
            // both work from anywhere in the window.
            KeyPreview = true;
            KeyDown += Form_KeyDown;

            StyleGrid();

            // The column order here (Tag, Unfinished, Song, Artist) must match the value order
            // passed to Rows.Add in RefreshGrid.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Tag", HeaderText = "Tag", Width = 60 });
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Unfinished", HeaderText = "Unfinished", Width = 92 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Song",
                HeaderText = "Song",
                Width = 300,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Artist",
                HeaderText = "Artist",
                Width = 250,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            });

            // Row-header numbers, drag reordering, the Delete key and the edit-to-undo bookkeeping
            // are all wired to the grid here.
            _grid.RowPostPaint += Grid_RowPostPaint;
            _grid.MouseDown += Grid_MouseDown;
            _grid.MouseMove += Grid_MouseMove;
            _grid.DragEnter += delegate(object sender, DragEventArgs e) { e.Effect = DragDropEffects.Move; };
            _grid.DragOver += Grid_DragOver;
            _grid.DragDrop += Grid_DragDrop;
            _grid.KeyDown += Grid_KeyDown;
            _grid.CurrentCellDirtyStateChanged += Grid_CurrentCellDirtyStateChanged;
            _grid.CellBeginEdit += Grid_CellBeginEdit;
            _grid.CellValueChanged += Grid_CellValueChanged;
            _grid.CellEndEdit += Grid_CellEndEdit;
            _autoScrollTimer.Tick += delegate { AutoScrollIfNeeded(); };

            // Docking order matters: Bottom/Top docked last go outermost, so the
            // toolbar and search stack at the top with the grid fitting between them.
            Controls.Add(_grid);
            Controls.Add(_pathLabel);
            Controls.Add(hint);
            Controls.Add(searchRow);
            Controls.Add(toolbar);
        }

        /// <summary>
        /// Makes a flat, auto-sized toolbar button with a one-pixel border. The hover color is
        /// applied only when one is given.
        /// </summary>
        private static Button CreateButton(string text, Color back, Color fore, Color border, Color? hoverBack = null)
        {
            Button button = new Button
            {
                Text = text,
                BackColor = back,
                ForeColor = fore,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(BaseFont.FontFamily, 9.5f, FontStyle.Regular),
                Height = 34,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12, 0, 12, 0),
                Margin = new Padding(0, 0, 6, 0),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderColor = border;
            button.FlatAppearance.BorderSize = 1;
            if (hoverBack.HasValue)
            {
                button.FlatAppearance.MouseOverBackColor = hoverBack.Value;
            }
            return button;
        }

        /// <summary>
        /// A one-pixel-wide vertical rule used to separate groups of toolbar buttons.
        /// </summary>
        private static Panel CreateToolbarGap()
        {
            return new Panel { Width = 1, Height = 22, BackColor = BorderColor, Margin = new Padding(8, 6, 14, 0) };
        }

        /// <summary>
        /// Sets up the grid's layout, colors and behavior. The key settings are full-row
        /// multi-selection, drag-and-drop enabled, and no built-in add, delete or row resize.
        /// </summary>
        private void StyleGrid()
        {
            _grid.Dock = DockStyle.Fill;
            _grid.BackgroundColor = BgColor;
            _grid.BorderStyle = BorderStyle.None;
            _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            _grid.GridColor = BorderColor;
            _grid.Font = BaseFont;
            _grid.AllowUserToAddRows = false;
            // Rows are deleted through _allRows (DeleteSelectedRows). The grid's own Delete key
            // handling would drop grid rows that stay in the list.
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.AutoGenerateColumns = false;
            _grid.RowHeadersVisible = true;
            _grid.RowHeadersWidth = 44;
            _grid.RowTemplate.Height = 32;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = true;
            _grid.AllowDrop = true;
            _grid.EnableHeadersVisualStyles = false;
            _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _grid.ColumnHeadersHeight = 36;
            _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;

            _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = HeaderColor,
                ForeColor = Color.White,
                SelectionBackColor = HeaderColor,
                SelectionForeColor = Color.White,
                Font = new Font(BaseFont.FontFamily, 9.5f, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 0, 0)
            };

            _grid.RowHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = PanelColor,
                ForeColor = MutedTextColor,
                SelectionBackColor = PanelColor,
                SelectionForeColor = MutedTextColor
            };

            _grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = PanelColor,
                ForeColor = TextColor,
                SelectionBackColor = SelectionColor,
                SelectionForeColor = TextColor,
                // Mono paints cells with this style's font and, unlike .NET, does not fall back
                // to the grid's own.
                Font = BaseFont,
                Padding = new Padding(6, 4, 6, 4)
            };

            _grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = AltRowColor,
                SelectionBackColor = SelectionColor,
                SelectionForeColor = TextColor
            };
        }

        /// <summary>
        /// Paints a 1-based number into each row header. The numbers count visible grid rows, so
        /// while a filter is active they are positions in the filtered view, not in the full list.
        /// </summary>
        private void Grid_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            string rowNumber = (e.RowIndex + 1).ToString();
            Rectangle rectangle = new Rectangle(
                e.RowBounds.Left,
                e.RowBounds.Top,
                _grid.RowHeadersWidth,
                e.RowBounds.Height);
            TextRenderer.DrawText(
                e.Graphics,
                rowNumber,
                _grid.Font,
                rectangle,
                SystemColors.ControlText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        private void Grid_MouseDown(object sender, MouseEventArgs e)
        {
            // A drag is armed only when the press lands on a row header. Any other click resets
            // the index to -1, so ordinary cell clicks never start a drag.
            DataGridView.HitTestInfo hit = _grid.HitTest(e.X, e.Y);
            _dragRowIndex = hit.Type == DataGridViewHitTestType.RowHeader ? hit.RowIndex : -1;
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            // Only a left-button move after a row-header press starts dragging.
            if (_dragRowIndex < 0 || e.Button != MouseButtons.Left)
            {
                return;
            }

            _autoScrollTimer.Start();
            try
            {
                // DoDragDrop does not return until the drop or cancel, so the timer runs for
                // exactly the length of the drag. The finally block stops it even if the drop
                // handler throws.
                _grid.DoDragDrop(_dragRowIndex, DragDropEffects.Move);
            }
            finally
            {
                _autoScrollTimer.Stop();
            }
        }

        private void Grid_DragOver(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Move;
            // Stored in screen coordinates, because the timer tick has no event arguments of its
            // own and converts this point again.
            _lastDragScreenPoint = new Point(e.X, e.Y);
            AutoScrollIfNeeded();
        }

        /// <summary>
        /// Scrolls by one row per call when the pointer is within 32 pixels of the grid's top or
        /// bottom edge. It is called on each DragOver and on each 40 ms timer tick. At the first or
        /// last row it does nothing.
        /// </summary>
        private void AutoScrollIfNeeded()
        {
            if (_grid.RowCount == 0)
            {
                return;
            }

            Point clientPoint = _grid.PointToClient(_lastDragScreenPoint);
            // FirstDisplayedScrollingRowIndex is negative when no row is displayed, in which case
            // there is nothing to scroll.
            int displayed = _grid.FirstDisplayedScrollingRowIndex;
            if (displayed < 0)
            {
                return;
            }

            const int EdgeMargin = 32;
            if (clientPoint.Y < EdgeMargin)
            {
                int previous = displayed - 1;
                if (previous >= 0)
                {
                    _grid.FirstDisplayedScrollingRowIndex = previous;
                }
            }
            else if (clientPoint.Y > _grid.Height - EdgeMargin)
            {
                int next = displayed + 1;
                if (next < _grid.RowCount)
                {
                    _grid.FirstDisplayedScrollingRowIndex = next;
                }
            }
        }

        private void Grid_DragDrop(object sender, DragEventArgs e)
        {
            if (_dragRowIndex < 0)
            {
                return;
            }

            Point clientPoint = _grid.PointToClient(new Point(e.X, e.Y));
            DataGridView.HitTestInfo hit = _grid.HitTest(clientPoint.X, clientPoint.Y);
            // A drop below all rows, where the hit test gives -1, targets the last grid row.
            int targetRow = hit.RowIndex < 0 ? _grid.Rows.Count - 1 : hit.RowIndex;
            if (targetRow == _dragRowIndex)
            {
                return;
            }

            // Grid indices can differ from list indices when a filter is active. The SetlistRow
            // objects in Tag are used to find the real positions in _allRows.
            SetlistRow moving = (SetlistRow)_grid.Rows[_dragRowIndex].Tag;
            SetlistRow anchor = (SetlistRow)_grid.Rows[targetRow].Tag;
            int oldIndex = _allRows.IndexOf(moving);
            int newIndex = _allRows.IndexOf(anchor);

            PushUndo();
            _allRows.RemoveAt(oldIndex);
            // Removing the moving row shifts later items down by one, so the anchor index is
            // adjusted. For example, in [A,B,C,D], dragging A onto C removes A, giving [B,C,D],
            // and inserts at 1, giving [B,A,C,D]. The moved row ends up just before the anchor.
            if (newIndex > oldIndex)
            {
                newIndex--;
            }

            _allRows.Insert(newIndex, moving);
            _userEdited = true;
            // Clears the drag state before rebuilding, so no stale index survives into the next
            // mouse action.
            _dragRowIndex = -1;
            RefreshGrid();

            // The grid was rebuilt, so the moved row's new grid position is looked up by reference
            // to reselect it. It may be absent if the filter hides it.
            int gridIndex = FindGridRowIndex(moving);
            if (gridIndex >= 0)
            {
                _grid.ClearSelection();
                _grid.Rows[gridIndex].Selected = true;
            }
        }

        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete goes through DeleteSelectedRows so that the rows leave _allRows and an undo
            // step is recorded.
            if (e.KeyCode == Keys.Delete)
            {
                DeleteSelectedRows();
                e.Handled = true;
            }
        }

        private void FilterBox_Enter(object sender, EventArgs e)
        {
            // Clears the placeholder on focus so the user types into an empty box in normal text
            // color.
            if (_filterBox.Text == FilterPlaceholder)
            {
                _filterBox.Text = "";
                _filterBox.ForeColor = TextColor;
            }
        }

        private void FilterBox_Leave(object sender, EventArgs e)
        {
            // Restores the placeholder only when the box is left empty. Setting Text fires
            // TextChanged, which refreshes the grid with an empty filter.
            if (_filterBox.Text.Length == 0)
            {
                _filterBox.ForeColor = MutedTextColor;
                _filterBox.Text = FilterPlaceholder;
            }
        }

        private string GetFilterText()
        {
            string value = _filterBox.Text;
            // The placeholder counts as no filter; real input is trimmed, so spaces alone also
            // mean no filter.
            return value == FilterPlaceholder ? "" : value.Trim();
        }

        private void Grid_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // A checkbox click would otherwise stay uncommitted until the cell loses focus.
            // Committing right away makes CellValueChanged fire on the click itself.
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
            {
                // Takes the pre-change snapshot here if CellBeginEdit has not already done so, so
                // the toggle still becomes an undo step.
                if (!_suppressEvents && _pendingEditSnapshot == null)
                {
                    _pendingEditSnapshot = Snapshot();
                }

                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void Grid_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            if (_suppressEvents)
            {
                return;
            }

            // Capture the state before the user starts changing this cell, so
            // Undo can take back the entire edit as one step.
            _pendingEditSnapshot = Snapshot();
        }

        /// <summary>
        /// Drops a snapshot left by an edit that changed nothing, so it cannot be pushed later for
        /// an unrelated change.
        /// </summary>
        private void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            _pendingEditSnapshot = null;
        }

        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Ignores values set while RefreshGrid fills the grid, and header-row notifications.
            if (_suppressEvents || e.RowIndex < 0)
            {
                return;
            }

            SetlistRow row = _grid.Rows[e.RowIndex].Tag as SetlistRow;
            if (row == null)
            {
                return;
            }

            // The first actual value change of an edit pushes the state from before the edit
            // began. Later changes in the same edit add no further undo steps.
            if (_pendingEditSnapshot != null)
            {
                PushUndo(_pendingEditSnapshot);
                _pendingEditSnapshot = null;
            }

            DataGridViewCell cell = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            _userEdited = true;

            // Copies the edited cell back into its SetlistRow; this is the only path by which grid
            // edits reach _allRows.
            switch (_grid.Columns[e.ColumnIndex].Name)
            {
                case "Tag":
                    // A cleared text cell yields null, which is stored as an empty string so
                    // filtering and export always see a string.
                    row.Tag = (string)cell.Value ?? "";
                    break;
                case "Song":
                    row.Song = (string)cell.Value ?? "";
                    break;
                case "Artist":
                    row.Artist = (string)cell.Value ?? "";
                    break;
                case "Unfinished":
                    // An unset or null checkbox value counts as not unfinished.
                    row.IsUnfinished = cell.Value is bool && (bool)cell.Value;
                    break;
            }
        }

        /// <summary>
        /// Appends a placeholder song at the end of the list, records an undo step, and clears the
        /// filter so the new row is sure to be visible. It then selects the row's Song cell, ready
        /// for typing.
        /// </summary>
        private void AddNewRow()
        {
            PushUndo();
            SetlistRow row = new SetlistRow { Song = "New Song", Artist = "New Artist" };
            _allRows.Add(row);
            _userEdited = true;
            _filterBox.Text = FilterPlaceholder;
            _filterBox.ForeColor = MutedTextColor;
            RefreshGrid();

            int index = FindGridRowIndex(row);
            if (index >= 0)
            {
                _grid.ClearSelection();
                _grid.Rows[index].Selected = true;
                _grid.CurrentCell = _grid.Rows[index].Cells["Song"];
            }
        }

        private void DeleteSelectedRows()
        {
            // Collects the SetlistRow objects behind the selected grid rows. Only rows in the
            // current filtered view can be selected.
            List<SetlistRow> selectedRows = _grid.SelectedRows.Cast<DataGridViewRow>()
                .Select(r => r.Tag)
                .OfType<SetlistRow>()
                .ToList();

            if (selectedRows.Count == 0)
            {
                return;
            }

            PushUndo();
            foreach (SetlistRow row in selectedRows)
            {
                _allRows.Remove(row);
            }

            _userEdited = true;
            RefreshGrid();
        }

        /// <summary>
        /// Declared async void because the F5 branch awaits a load. It handles two shortcuts,
        /// Ctrl+Z for list undo and F5 for an interactive reload.
        /// </summary>
        private async void Form_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.Z)
            {
                // While editing a cell, or typing in the search or source boxes,
                // leave Ctrl+Z to that control's own undo.
                if (_grid.IsCurrentCellInEditMode || ActiveControl is TextBox)
                {
                    return;
                }

                e.Handled = true;
                e.SuppressKeyPress = true;
                Undo();
                return;
            }

            if (e.KeyCode != Keys.F5)
            {
                return;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
            // An F5 pressed during a load is swallowed, not queued; LoadSourceAsync applies the
            // same guard.
            if (!_loading)
            {
                await LoadSourceAsync(true);
            }
        }

        /// <summary>
        /// A field-by-field copy, so snapshots do not share SetlistRow objects with _allRows and
        /// later edits cannot change an undo entry.
        /// </summary>
        private static SetlistRow CopyRow(SetlistRow row)
        {
            return new SetlistRow { Tag = row.Tag, Song = row.Song, Artist = row.Artist, IsUnfinished = row.IsUnfinished };
        }

        private List<SetlistRow> Snapshot()
        {
            return _allRows.Select(CopyRow).ToList();
        }

        /// <summary>
        /// Stores the given pre-edit snapshot, or a fresh copy of the current list. Either way it
        /// must be called before the change is applied.
        /// </summary>
        private void PushUndo(List<SetlistRow> snapshot = null)
        {
            _undoStack.Add(snapshot ?? Snapshot());
            // Keeps at most 100 steps: adding the 101st drops the oldest, so very old changes can
            // no longer be undone.
            if (_undoStack.Count > MaxUndoSteps)
            {
                _undoStack.RemoveAt(0);
            }

            UpdateUndoButton();
        }

        private void Undo()
        {
            if (_undoStack.Count == 0)
            {
                return;
            }

            List<SetlistRow> previous = _undoStack[_undoStack.Count - 1];
            _undoStack.RemoveAt(_undoStack.Count - 1);

            _allRows.Clear();
            // Copies the popped state again, so the live rows are new objects; grid Tags are
            // refreshed right after to point at them.
            _allRows.AddRange(previous.Select(CopyRow));
            _userEdited = true;
            // Discards any half-finished edit capture so it cannot be pushed on top of the
            // restored state.
            _pendingEditSnapshot = null;
            RefreshGrid();
            SetStatus("Undid the last change.");
            UpdateUndoButton();
        }

        private void UpdateUndoButton()
        {
            _btnUndo.Enabled = _undoStack.Count > 0;
        }

        /// <summary>
        /// Finds a row by object identity, not by content, so duplicate songs with equal text are
        /// not confused. Returns -1 if the filter hides the row.
        /// </summary>
        private int FindGridRowIndex(SetlistRow row)
        {
            foreach (DataGridViewRow gridRow in _grid.Rows)
            {
                if (ReferenceEquals(gridRow.Tag, row))
                {
                    return gridRow.Index;
                }
            }

            return -1;
        }

        private void RefreshGrid()
        {
            // Remembers the scroll position before the grid is cleared, so the view does not jump
            // to the top after each edit.
            int firstDisplayed = _grid.RowCount > 0 ? _grid.FirstDisplayedScrollingRowIndex : -1;

            _suppressEvents = true;
            try
            {
                // Rebuilds every grid row from _allRows in list order, skipping rows that do not
                // match the filter.
                _grid.Rows.Clear();
                string filter = GetFilterText();
                foreach (SetlistRow row in _allRows)
                {
                    if (filter.Length > 0 && !MatchesFilter(row, filter))
                    {
                        continue;
                    }

                    int index = _grid.Rows.Add(row.Tag, row.IsUnfinished, row.Song, row.Artist);
                    // Links the grid row to its SetlistRow, which edits, deletes, drags and
                    // reselection all rely on.
                    _grid.Rows[index].Tag = row;
                }
            }
            finally
            {
                _suppressEvents = false;
            }

            // The old position is restored only if it still exists; after deletions or a narrower
            // filter, the grid may have fewer rows.
            if (firstDisplayed >= 0 && firstDisplayed < _grid.RowCount)
            {
                _grid.FirstDisplayedScrollingRowIndex = firstDisplayed;
            }
        }

        /// <summary>
        /// A row matches if the filter appears in its tag, song or artist.
        /// </summary>
        private static bool MatchesFilter(SetlistRow row, string filter)
        {
            return Contains(row.Tag, filter)
                || Contains(row.Song, filter)
                || Contains(row.Artist, filter);
        }

        private static bool Contains(string value, string filter)
        {
            // Case-insensitive substring test. For example, the filter "bea" matches an artist
            // "Beatles" because IndexOf returns 0.
            return value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string FindDefaultSetlistPath()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Checks the program's folder and up to seven parent folders, eight in all, and
            // returns the nearest setlist.txt found.
            for (int level = 0; level < 8 && dir != null; level++, dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "setlist.txt");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        // A local setlist.txt is loaded at startup when one is present;
        // the source from the toolbar is loaded afterwards (see the Shown handler).
        private void AutoLocateAndLoad()
        {
            string path = FindDefaultSetlistPath();
            if (path != null)
            {
                try
                {
                    // A load that throws is ignored, leaving the list empty for the toolbar source
                    // that follows in the Shown handler.
                    ApplyRows(SetlistFile.Load(path), path, "Loaded the local file");
                }
                catch (Exception)
                {
                    // Fall through to the web.
                }
            }
            else
            {
                SetStatus("No local setlist.txt found - loading the source shown in the toolbar...");
            }
        }

        /// <summary>
        /// Replaces the whole list. It clears undo history and any pending edit snapshot because
        /// they describe the previous list.
        /// </summary>
        private void ApplyRows(List<SetlistRow> rows, string path, string statusPrefix)
        {
            _allRows.Clear();
            _allRows.AddRange(rows);
            _undoStack.Clear();
            _pendingEditSnapshot = null;
            UpdateUndoButton();
            // Resets the filter so every loaded row is shown. The TextChanged refresh this
            // triggers is followed by an explicit one.
            _filterBox.Text = FilterPlaceholder;
            _filterBox.ForeColor = MutedTextColor;
            RefreshGrid();
            // Cleared after the refresh, so a freshly loaded list counts as unedited.
            _userEdited = false;
            // Web loads pass null and keep the last file path, which the status line and the save
            // dialog folder still use.
            if (path != null)
            {
                _filePath = path;
            }

            SetStatus(String.Format("{0} ({1} songs).", statusPrefix, rows.Count));
        }

        private static bool LooksLikeWebAddress(string source)
        {
            // Only these prefixes are treated as web addresses; anything else is read as a file
            // path.
            return source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || source.StartsWith("www.", StringComparison.OrdinalIgnoreCase);
        }

        // Loads the source in the toolbar: a page on the web, or a setlist.txt
        // (or any exported setlist file) on disk. Interactive loads (Enter in
        // the box, F5, the Load button) replace what is in front of you and
        // report failures; the silent startup web refresh keeps the current
        // list if edits came in first.
        private async Task LoadSourceAsync(bool interactive)
        {
            if (_loading)
            {
                return;
            }

            // The source text is read once here, so changes typed during the await do not affect
            // this load.
            string source = _sourceBox.Text.Trim();
            if (source.Length == 0)
            {
                if (interactive)
                {
                    MessageBox.Show(this, "Type a web address or a file path to load.",
                        "Nothing to load", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return;
            }

            // From here on, the finally block always resets the flag and the button, whether the
            // load succeeds, fails or the form is closed.
            _loading = true;
            _btnLoad.Enabled = false;
            string caption = _btnLoad.Text;
            _btnLoad.Text = "Loading...";
            SetStatus("Loading " + source + " ...");

            try
            {
                if (LooksLikeWebAddress(source))
                {
                    List<SetlistRow> fromWeb = await SetlistWeb.LoadAsync(
                        source.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                            ? "https://" + source : source);
                    // The form may have been closed while waiting for the response; touching its
                    // controls afterwards is skipped.
                    if (IsDisposed)
                    {
                        return;
                    }

                    // For example, if the user edits a cell before the startup download finishes,
                    // the downloaded list is discarded and the edits stay. F5 or Load then fetches
                    // it again interactively.
                    if (!interactive && _userEdited)
                    {
                        SetStatus("The web copy arrived after editing started, so your edits were kept (press F5 to reload it).");
                        return;
                    }

                    ApplyRows(fromWeb, null, "Loaded the master from the web");
                }
                else
                {
                    // Strips surrounding double quotes, as found on a path pasted with quotes.
                    string filePath = source.Trim('"');
                    List<SetlistRow> fromFile = SetlistFile.Load(filePath);
                    // An empty result counts as a failure, so it reaches the catch below and the
                    // current list is not wiped.
                    if (fromFile.Count == 0)
                    {
                        throw new InvalidOperationException("No setlist rows were found in:\n" + filePath);
                    }

                    if (IsDisposed)
                    {
                        return;
                    }

                    ApplyRows(fromFile, filePath, "Loaded the local file");
                }
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                {
                    return;
                }

                // On failure the list is left as it was; the message says so only when there are
                // rows to keep.
                string kept = _allRows.Count > 0 ? " The current list is unchanged." : "";
                SetStatus("Could not load " + source + "." + kept);
                // Silent startup loads report the failure only in the status line; interactive
                // loads also show a dialog.
                if (interactive)
                {
                    MessageBox.Show(this,
                        "Could not load:\n" + source + "\n\n" + ex.Message + kept,
                        "Load failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                _loading = false;
                if (!IsDisposed)
                {
                    _btnLoad.Enabled = true;
                    _btnLoad.Text = caption;
                }
            }
        }

        private void SetStatus(string message)
        {
            _status = message;
            // The status line shows the latest message and, once known, the last file loaded or
            // saved.
            _pathLabel.Text = _filePath == null
                ? _status
                : _status + "    |    Last file: " + _filePath;
        }

        private void ShowOutput()
        {
            // Refuses to show output for an empty list instead of opening an empty dialog.
            if (_allRows.Count == 0)
            {
                MessageBox.Show(this, "There are no songs to show yet.",
                    "Show Output", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The output text is built from the full list, not the filtered grid view.
            string text = SetlistFile.ToText(_allRows);
            OutputDialog.ShowOutput(this, text, _allRows.Count);
        }

        private void SaveOutput()
        {
            if (_allRows.Count == 0)
            {
                MessageBox.Show(this, "There are no songs to save yet.",
                    "Save Output", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Save setlist output";
                dialog.Filter = "Setlist file (*.txt)|*.txt|All files (*.*)|*.*";
                dialog.FileName = "setlist.txt";
                dialog.DefaultExt = "txt";
                // The dialog opens in the folder chosen by GetDefaultSaveFolder.
                dialog.InitialDirectory = GetDefaultSaveFolder();
                dialog.OverwritePrompt = true;

                // Cancelling the dialog leaves everything unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    // The full _allRows list is written, regardless of the current filter.
                    SetlistFile.Save(dialog.FileName, _allRows);
                    _filePath = dialog.FileName;
                    // After a successful save, the saved file becomes the last file and the list
                    // counts as unedited again. A later silent web load would then be allowed to
                    // replace it.
                    _userEdited = false;
                    SetStatus(String.Format("Saved {0} songs.", _allRows.Count));
                    MessageBox.Show(this,
                        "setlist.txt has been written to:\n" + dialog.FileName
                            + "\n\nAny previous contents were kept as:\n" + dialog.FileName + ".bak",
                        "Save complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // On failure, _filePath and the edited flag are left as they were.
                    MessageBox.Show(this, "Could not save file:\n" + ex.Message,
                        "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Picks a starting folder in this order: the folder of the last file if it still exists,
        /// then the folder of the nearest setlist.txt, then the program's own folder.
        /// </summary>
        private string GetDefaultSaveFolder()
        {
            if (_filePath != null)
            {
                string currentFolder = Path.GetDirectoryName(_filePath);
                if (!String.IsNullOrEmpty(currentFolder) && Directory.Exists(currentFolder))
                {
                    return currentFolder;
                }
            }

            string defaultPath = FindDefaultSetlistPath();
            if (defaultPath != null)
            {
                string folder = Path.GetDirectoryName(defaultPath);
                if (!String.IsNullOrEmpty(folder))
                {
                    return folder;
                }
            }

            return AppContext.BaseDirectory;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container when the form is disposed explicitly.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1060, 680);
            Text = "Orchid's Setlist Editor";
        }
    }
}
