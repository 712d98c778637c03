/*
 * These xUnit tests drive the camera wall of MainForm end to end, each inside Ui.Run. A test
 * starts a form from a configuration built with Ui.Saved, or with Ui.Start() from whatever Store
 * last saved. It then calls the form's public drop, swap, float, zoom and rotate methods, or
 * reaches private members by name through Ui.Get and Ui.Call. Assertions check the live controls
 * (tile list, grid cells, header text) and the persisted state from Store.Load. Several tests
 * close the form and start another to prove what survives a restart. Dialog replies are queued
 * beforehand with Ui.Answer and consumed by the next message boxes in order.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CalsaLor.Tests
{
    public class WallTests
    {
        /// <summary>
        /// Builds a camera with only a name and a URL; the default URL is a loopback address on
        /// port 1.
        /// </summary>
        static Camera Cam(string name, string url = "http://127.0.0.1:1/a.ts") { return new Camera { Name = name, Url = url }; }
        /// <summary>
        /// The returned list is indexed by slot, so tiles[i] is whatever tile currently sits in
        /// slot i, as the move and swap assertions rely on.
        /// </summary>
        static List<Tile> Tiles(MainForm form) { return Ui.Get<List<Tile>>(form, "tiles"); }
        static TableLayoutPanel Grid(MainForm form) { return Ui.Get<TableLayoutPanel>(form, "grid"); }
        static Button Button(Control root, string text) { return Ui.Find<Button>(root, b => b.Text == text); }
        /// <summary>
        /// Invokes the protected OnKeyDown through Ui.Call, so key handling runs without focus or a
        /// real key press.
        /// </summary>
        static void Key(Control target, Keys keys) { Ui.Call(target, "OnKeyDown", new KeyEventArgs(keys)); }
        /// <summary>
        /// The gear must be clicked first: the settingsWindow field is read only after that click.
        /// The nav click then switches to the named page, and the window is returned so its buttons
        /// can be searched.
        /// </summary>
        static Form Settings(MainForm form, string page)
        {
            Ui.Find<SettingsGearButton>(form, g => true).PerformClick();
            var window = Ui.Get<Form>(form, "settingsWindow");
            Ui.Find<SettingsNavButton>(window, n => n.Text == page).PerformClick();
            return window;
        }
        /// <summary>
        /// The tree has two levels, groups then camera nodes carrying the Camera in Tag. First
        /// throws if no node has the id, and the selection is what DeleteCamera and SplitCamera act
        /// on.
        /// </summary>
        static void Select(MainForm form, Camera camera)
        {
            var tree = Ui.Get<TreeView>(form, "cameras");
            tree.SelectedNode = tree.Nodes.Cast<TreeNode>().SelectMany(g => g.Nodes.Cast<TreeNode>()).First(n => ((Camera)n.Tag).Id == camera.Id);
        }

        [Fact]
        public void DropBindsAndStartsMovesAPlacedCameraSwapsTitlesAndFloatsOutside()
        {
            Ui.Run(() =>
            {
                var hof = Cam("Hof"); var tor = Cam("Tor");
                var form = Ui.Start(Ui.Saved(hof, tor)); var tiles = Tiles(form);
                // Payloads are "camera:" plus an id or "slot:" plus an index; the target index is
                // the cell being dropped on.
                form.Drop(0, "camera:" + hof.Id);
                var placed = tiles[0];
                Assert.Equal("01   Hof", placed.Header.Text);
                // Started: it has a player, or is blocked with the error of a renderer that cannot load.
                Assert.True(placed.Player != null || placed.Blocked, placed.LastStatus);
                // Dropped again elsewhere: the same tile moves to the new cell, not doubled.
                form.Drop(4, "camera:" + hof.Id);
                // The header is the one-based index padded to two digits, three spaces, then the
                // name: index 4 gives "05   Hof".
                Assert.Same(placed, tiles[4]); Assert.Equal("05   Hof", placed.Header.Text);
                // The demo wall has three columns, so index 4 lands at column 4 % 3 = 1, row 4 / 3
                // = 1.
                Assert.Equal(new TableLayoutPanelCellPosition(1, 1), Grid(form).GetCellPosition(placed));
                // Slots hold camera ids in slot order with "" for empty; slot 0 was emptied by the
                // move.
                Assert.Equal(new[] { "", "", "", "", hof.Id, "" }, form.Config.Slots.Take(6));
                // A tile title dragged onto another tile swaps the two.
                form.Drop(1, "camera:" + tor.Id);
                form.Drop(4, "slot:1");
                Assert.Equal(tor.Id, tiles[4].Camera.Id); Assert.Equal(hof.Id, tiles[1].Camera.Id);
                // Store.Load is read straight after the swap, so a swap is saved without closing
                // the form.
                Assert.Equal(new[] { "", hof.Id, "", "", tor.Id, "" }, Store.Load().Slots.Take(6));
                // Dropped outside the window: the tile floats at the cursor.
                form.FloatTile(tiles[1], new Point(700, 500));
                var window = tiles[1].FindForm();
                Assert.NotSame(form, window);
                // The window is placed at the drop point less (100, 20): (700, 500) gives (600,
                // 480).
                Assert.Equal(new Point(600, 480), window.Location);
                // The floating window is recorded by camera id in FloatingViews.
                Assert.Equal(hof.Id, Store.Load().FloatingViews.Single().CameraId);
            });
        }

        [Fact]
        public void AfterARestartTheEmptyDemoWallTakesSavedCamerasAgain()
        {
            Ui.Run(() =>
            {
                var hof = Cam("Hof"); var tor = Cam("Tor");
                // Slots already hold both cameras, yet every tile starts empty: the demo wall does
                // not show stored slots at start.
                var saved = Ui.Saved(hof, tor); saved.Slots.AddRange(new[] { hof.Id, tor.Id });
                var form = Ui.Start(saved); var tiles = Tiles(form);
                Assert.All(tiles, t => Assert.Null(t.Camera));
                form.Drop(0, "camera:" + hof.Id);
                form.Drop(3, "camera:" + tor.Id);
                Assert.Equal(new[] { "Hof", null, null, "Tor" }, tiles.Take(4).Select(t => t.Camera?.Name));
                Assert.Equal(new[] { hof.Id, "", "", tor.Id }, form.Config.Slots.Take(4));
            });
        }

        [Fact]
        public void DropAndSwapIgnoreUnknownCamerasAndSlots()
        {
            Ui.Run(() =>
            {
                var hof = Cam("Hof");
                var form = Ui.Start(Ui.Saved(hof)); var tiles = Tiles(form);
                form.Drop(2, "camera:" + hof.Id);
                // Each drop must be ignored: an unknown id, index 9 beyond the six tiles, and a
                // slot index that is not a number. The drop at 9 also leaves hof in slot 2.
                form.Drop(3, "camera:nobody"); form.Drop(9, "camera:" + hof.Id); form.Drop(3, "slot:x");
                // Out-of-range indexes on either side of a swap leave both slots alone.
                form.Swap(2, 40); form.Swap(-1, 2);
                Assert.Equal(new[] { "", "", hof.Id, "", "", "" }, form.Config.Slots.Take(6));
                Assert.Equal(hof.Id, tiles[2].Camera.Id);
            });
        }

        [Fact]
        public void ClearAndDeleteAskFirstAndUndoRestoresNewestFirst()
        {
            Ui.Run(() =>
            {
                var hof = Cam("Hof"); var tor = Cam("Tor");
                var form = Ui.Start(Ui.Saved(hof, tor)); var tiles = Tiles(form);
                form.Drop(0, "camera:" + hof.Id); form.Drop(1, "camera:" + tor.Id);
                // The queued "Nein" declines the confirmation, so the tile keeps its camera.
                Ui.Answer("Nein"); form.ConfirmClear(1);
                Assert.Equal(tor.Id, tiles[1].Camera.Id);
                Ui.Answer("Ja"); form.ConfirmClear(1);
                Assert.Null(tiles[1].Camera); Assert.Equal("", form.Config.Slots[1]);
                Select(form, hof);
                // Deleting the camera also empties its tile, giving the second undo entry after
                // the clear.
                Ui.Answer("Ja"); Ui.Call(form, "DeleteCamera");
                Assert.Equal(new[] { "Tor" }, form.Config.Cameras.Select(c => c.Name));
                Assert.Null(tiles[0].Camera);
                // Two entries: the cleared tile and the deleted camera.
                Assert.Equal(2, Store.Load().UndoHistory.Count);
                // Ctrl+Z brings back the deleted camera at its place in the list and its tile first,
                // the button then the cleared tile.
                Key(form, Keys.Control | Keys.Z);
                Assert.Equal(new[] { "Hof", "Tor" }, form.Config.Cameras.Select(c => c.Name));
                Assert.Equal(hof.Id, tiles[0].Camera.Id); Assert.Null(tiles[1].Camera);
                var undo = Button(form, "↶ Rückgängig");
                undo.PerformClick();
                Assert.Equal(tor.Id, tiles[1].Camera.Id);
                // With both entries used, the undo button is disabled and the saved history is
                // empty.
                Assert.False(undo.Enabled); Assert.Empty(Store.Load().UndoHistory);
            });
        }

        [Fact]
        public void UndoHistoryKeepsTwentyAcrossStarts()
        {
            Ui.Run(() =>
            {
                var hof = Cam("Hof");
                var saved = Ui.Saved(hof);
                // Twenty old entries fill the history, each naming slot 5 with ids old0 to old19.
                for (int i = 0; i < 20; i++) saved.UndoHistory.Add(new CameraUndo { Slots = { new SlotBackup { Index = 5, CameraId = "old" + i } } });
                var form = Ui.Start(saved);
                // The drop adds no entry and the clear adds one, making 21; trimming to twenty
                // drops old0, so history[0] is old1.
                form.Drop(2, "camera:" + hof.Id); form.Clear(2);
                form.Clear(2); // already empty: nothing to undo
                // Closing saves the history, which the next Ui.Start() reads back.
                form.Close();
                var history = Store.Load().UndoHistory;
                Assert.Equal(20, history.Count);
                Assert.Equal("old1", history[0].Slots[0].CameraId);
                var again = Ui.Start();
                Assert.True(Button(again, "↶ Rückgängig").Enabled);
                // The newest entry is the clear of slot 2, so undo puts hof back there.
                again.UndoCamera();
                Assert.Equal(hof.Id, Tiles(again)[2].Camera.Id);
            });
        }

        [Fact]
        public void SplitCameraMakesThreeCropsSideBySideOrStacked()
        {
            Ui.Run(() =>
            {
                var hof = Cam("Hof", "http://127.0.0.1:1/three.ts"); hof.AllowCpu = true;
                var form = Ui.Start(Ui.Saved(hof));
                Select(form, hof);
                // Answering "Abbrechen" cancels the split and no camera is added.
                Ui.Answer("Abbrechen"); Ui.Call(form, "SplitCamera");
                Assert.Single(form.Config.Cameras);
                // Esc cancels too; the OK queued with it answers the next split's message.
                Ui.Answer(null); Ui.Answer("OK"); Ui.Call(form, "SplitCamera");
                Assert.Single(form.Config.Cameras);
                Ui.Answer("Ja"); Ui.Call(form, "SplitCamera");
                Ui.Answer("Nein"); Ui.Answer("OK"); Ui.Call(form, "SplitCamera");
                // Skip(1) drops the original; the "Ja" split gives the first three views and the
                // "Nein" split the last three.
                var views = Store.Load().Cameras.Skip(1).ToList();
                Assert.Equal(new[] { "Hof · Bild 1", "Hof · Bild 2", "Hof · Bild 3" }, views.Take(3).Select(c => c.Name));
                // Every view copies the source URL and AllowCpu.
                Assert.All(views, c => { Assert.Equal("http://127.0.0.1:1/three.ts", c.Url); Assert.True(c.AllowCpu); });
                // "Ja" gives three columns by one row with crop indexes 0 to 2, "Nein" one column
                // by three rows.
                Assert.Equal(new[] { "3x1:0", "3x1:1", "3x1:2", "1x3:0", "1x3:1", "1x3:2" }, views.Select(c => c.CropColumns + "x" + c.CropRows + ":" + c.CropIndex));
                // One original plus six views make seven nodes in the first group.
                Assert.Equal(7, Ui.Get<TreeView>(form, "cameras").Nodes[0].Nodes.Count);
            });
        }

        [Fact]
        public void RotateStepsNinetyDegreesIsStoredShownAndRefusedWhileRecording()
        {
            Ui.Run(() =>
            {
                var hof = Cam("Hof");
                var form = Ui.Start(Ui.Saved(hof)); var tile = Tiles(form)[0];
                form.Drop(0, "camera:" + hof.Id);
                // Rotation wraps at 360: 0 - 90 shows as 270°.
                form.Rotate(tile, -90);
                Assert.Equal("01   Hof · 270°", tile.Header.Text);
                // 270 + 180 = 450, stored as 90.
                form.Rotate(tile, 180);
                Assert.Equal(90, Store.Load().Cameras[0].Rotation);
                tile.Recording = new RecordingSession();
                // A non-null Recording refuses the rotation; finally clears it so later steps are
                // not blocked.
                try { form.Rotate(tile, 90); } finally { tile.Recording = null; }
                Assert.Equal(90, tile.Camera.Rotation);
                // The refusal is reported in the footer and the stored rotation stays 90.
                Assert.StartsWith("Bitte die Aufnahme", Ui.Get<Label>(form, "footer").Text);
                form.Rotate(tile, 90, true);
                // With the third argument true the header loses its degree suffix, as at 0°.
                Assert.Equal("01   Hof", tile.Header.Text);
            });
        }

        [Fact]
        public void ZoomFillsTheScreenAndReturnsToItsCellOrFloatingWindow()
        {
            Ui.Run(() =>
            {
                var hof = Cam("Hof");
                var form = Ui.Start(Ui.Saved(hof)); var tile = Tiles(form)[4];
                form.Zoom(Tiles(form)[0]);
                // Zooming an empty tile opens no full-screen window.
                Assert.Null(Ui.Get<Form>(form, "videoFullscreen"));
                form.Drop(4, "camera:" + hof.Id);
                var zoom = Button(tile.Header, "□");
                zoom.PerformClick();
                var host = tile.FindForm();
                Assert.Same(Ui.Get<Form>(form, "videoFullscreen"), host);
                // The full-screen host covers the whole screen that holds the form.
                Assert.Equal(Screen.FromControl(form).Bounds, host.Bounds);
                zoom.PerformClick();
                Assert.Same(Grid(form), tile.Parent);
                // Zooming back returns the tile to its own cell, column 1, row 1 for slot 4.
                Assert.Equal(new TableLayoutPanelCellPosition(1, 1), Grid(form).GetCellPosition(tile));
                form.FloatTile(tile, null);
                var window = tile.FindForm();
                form.Zoom(tile);
                // Zooming a floating tile hides its window instead of closing it.
                Assert.False(window.Visible);
                Key(tile.FindForm(), Keys.Escape);
                // Esc puts the tile back into the same floating window and shows it again.
                Assert.Same(window, tile.FindForm()); Assert.True(window.Visible);
                Assert.Null(Ui.Get<Form>(form, "videoFullscreen"));
            });
        }

        [Fact]
        public void FullScreenIsBorderlessEscLeavesZoomFirstAndSidebarStaysCollapsedAcrossStarts()
        {
            Ui.Run(() =>
            {
                var hof = Cam("Hof");
                var form = Ui.Start(Ui.Saved(hof)); var tile = Tiles(form)[0];
                form.Drop(0, "camera:" + hof.Id);
                // Kept to prove the window bounds come back after full screen.
                var before = form.Bounds;
                Button(form, "Vollbild · F11").PerformClick();
                Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
                Assert.False(Ui.Get<FlowLayoutPanel>(form, "toolbar").Visible);
                // Full screen hides both toolbar and sidebar and removes the border.
                Assert.False(Ui.Get<Panel>(form, "side").Visible);
                form.Zoom(tile);
                // The first Esc leaves only the zoom: the form stays borderless.
                Key(form, Keys.Escape);
                Assert.Same(Grid(form), tile.Parent);
                Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
                Key(form, Keys.Escape);
                // The second Esc leaves full screen and restores the earlier bounds.
                Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
                Assert.Equal(before, form.Bounds);
                Assert.True(Ui.Get<FlowLayoutPanel>(form, "toolbar").Visible);
                // The sidebar handle collapses the panel, and that state is saved on close and
                // shown at the next start.
                Ui.Get<Button>(form, "sidebarHandle").PerformClick();
                Assert.False(Ui.Get<Panel>(form, "side").Visible);
                form.Close();
                var again = Ui.Start();
                Assert.False(Ui.Get<Panel>(again, "side").Visible);
                Assert.Equal("›", Ui.Get<Button>(again, "sidebarHandle").Text);
            });
        }

        [Fact]
        public void FloatingWindowPinsSavesItsPositionDocksAndIsReopened()
        {
            Ui.Run(() =>
            {
                var hof = Cam("Hof"); var tor = Cam("Tor");
                var form = Ui.Start(Ui.Saved(hof, tor)); var tile = Tiles(form)[3];
                form.Drop(3, "camera:" + hof.Id); form.Drop(5, "camera:" + tor.Id);
                form.FloatTile(tile, new Point(1900, 1070));
                var window = tile.FindForm();
                Assert.True(form.IsFloatingTile(tile));
                // Kept on the screen: 1920 x 1080 less the window's 480 x 360.
                Assert.Equal(new Rectangle(1440, 720, 480, 360), window.Bounds);
                // A new floating window starts on top; toggling the pin turns that off and saves
                // it.
                Assert.True(window.TopMost);
                form.ToggleFloatingPinned(tile);
                Assert.False(window.TopMost);
                window.Location = new Point(300, 200);
                // The position is saved some time after the move, so Ui.Until polls until it
                // reaches the store.
                Ui.Until(() => Store.Load().FloatingViews.Single().X == 300, what: "the saved position");
                Assert.False(Store.Load().FloatingViews.Single().TopMost);
                form.FloatTile(tile, null);
                // Floating a tile that already floats keeps a single entry.
                Assert.Single(form.Config.FloatingViews);
                form.DockFloatingTile(tile);
                // Docking returns the tile to the grid and removes its saved view.
                Assert.Same(Grid(form), tile.Parent); Assert.Empty(Store.Load().FloatingViews);
                // A floating tile swapped with another is docked first.
                form.FloatTile(tile, null);
                form.Drop(5, "slot:3");
                Assert.False(form.IsFloatingTile(tile)); Assert.Same(Grid(form), tile.Parent);
                // The tile from slot 3 now sits in slot 5: column 5 % 3 = 2, row 5 / 3 = 1.
                Assert.Equal(new TableLayoutPanelCellPosition(2, 1), Grid(form).GetCellPosition(tile));
                form.FloatTile(tile, new Point(400, 300));
                form.Close();
                Assert.Single(Store.Load().FloatingViews);
                // The demo wall starts empty; once the camera is back in its slot, the view reopens.
                var again = Ui.Start(); var back = Tiles(again)[5];
                again.Drop(5, "camera:" + hof.Id);
                Ui.Call(again, "RestoreFloatingViews");
                Assert.True(again.IsFloatingTile(back));
                // The saved drop point (400, 300) less (100, 20) gives (300, 280).
                Assert.Equal(new Point(300, 280), back.FindForm().Location);
            });
        }

        [Fact]
        public void ShowAllCamerasAndGridChangeTheStoredAssignmentWhileTheDemoWallStaysThreeByTwo()
        {
            Ui.Run(() =>
            {
                var names = new[] { "A", "B", "C", "D", "E" };
                // Eight cameras: five named, one "Virtual Cam", one with an empty URL and a second
                // "A".
                var saved = Ui.Saved(names.Select(n => Cam(n)).Concat(new[] { Cam("Virtual Cam"), Cam("Leer", ""), Cam("A") }).ToArray());
                saved.Columns = 2; saved.Rows = 1;
                var form = Ui.Start(saved);
                Button(Settings(form, "Kameras verwalten"), "Alle Kameras anzeigen").PerformClick();
                var stored = Store.Load();
                // After "Alle Kameras anzeigen" the stored list has seven cameras instead of
                // eight.
                Assert.Equal(7, stored.Cameras.Count);
                // The stored 2 by 1 grid grows to 2 columns by 3 rows, room for the five cameras.
                Assert.Equal(new[] { 2, 3 }, new[] { stored.Columns, stored.Rows });
                // The first five slots follow the camera order A to E.
                Assert.Equal(names, stored.Slots.Take(5).Select(id => stored.Cameras.First(c => c.Id == id).Name));
                Assert.Equal(3m, Ui.Get<NumericUpDown>(form, "rows").Value);
                Ui.Get<NumericUpDown>(form, "columns").Value = 4; Ui.Get<NumericUpDown>(form, "rows").Value = 5;
                Button(Settings(form, "Ansicht und Raster"), "Raster anwenden").PerformClick();
                stored = Store.Load();
                // Applying 4 by 5 stores 20 slots, one per cell.
                Assert.Equal(new[] { 4, 5, 20 }, new[] { stored.Columns, stored.Rows, stored.Slots.Count });
                Assert.Equal(new[] { 3, 2 }, new[] { Grid(form).ColumnCount, Grid(form).RowCount });
                // The visible demo wall stays at 3 by 2 with six tiles whatever grid is stored.
                Assert.Equal(6, Tiles(form).Count);
            });
        }

        [Fact]
        public void HelpShowsTheHelpText()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Saved());
                string text = null;
                // The callback reads the dialog caption and its first label before the reply is
                // given.
                Ui.Answer("OK", f => text = f.Text + "|" + Ui.Find<Label>(f, l => true).Text);
                Button(Settings(form, "Lizenz und Updates"), "Hilfe").PerformClick();
                Assert.StartsWith("RalroLor · Hilfe|Kameraansichten per Drag-and-drop zuordnen.", text);
                Assert.EndsWith("F11: Vollbild. Esc: zurück.", text);
            });
        }

        [Fact]
        public void WindowPositionAndSizeAreKeptOnScreenAndRestoredAtTheNextStart()
        {
            Ui.Run(() =>
            {
                var saved = Ui.Saved();
                saved.Workspace = new WorkspaceState { X = 5000, Y = -300, Width = 1200, Height = 500 };
                var form = Ui.Start(saved);
                // The saved window is pulled onto the 1920-wide screen: X becomes 1920 - 1200 =
                // 720, Y rises to 0 and the height from 500 to 650.
                Assert.Equal(new Rectangle(720, 0, 1200, 650), form.Bounds);
                form.Bounds = new Rectangle(120, 90, 1100, 700);
                form.Close();
                var again = Ui.Start();
                // Bounds set before closing are restored at the next start.
                Assert.Equal(new Rectangle(120, 90, 1100, 700), again.Bounds);
                // Closed in full screen: the bounds from before it are kept.
                again.Bounds = new Rectangle(50, 60, 1300, 800);
                Key(again, Keys.F11);
                again.Close();
                var stored = Store.Load().Workspace;
                // F11 before closing leaves the pre-full-screen bounds in the store, not the
                // full-screen ones.
                Assert.Equal(new[] { 50, 60, 1300, 800 }, new[] { stored.X, stored.Y, stored.Width, stored.Height });
                Assert.False(stored.Maximized);
            });
        }
    }
}
