using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CalsaLor.Tests
{
    public class WallTests
    {
        static Camera Cam(string name, string url = "http://127.0.0.1:1/a.ts") { return new Camera { Name = name, Url = url }; }
        static List<Tile> Tiles(MainForm form) { return Ui.Get<List<Tile>>(form, "tiles"); }
        static TableLayoutPanel Grid(MainForm form) { return Ui.Get<TableLayoutPanel>(form, "grid"); }
        static Button Button(Control root, string text) { return Ui.Find<Button>(root, b => b.Text == text); }
        static void Key(Control target, Keys keys) { Ui.Call(target, "OnKeyDown", new KeyEventArgs(keys)); }
        static Form Settings(MainForm form, string page)
        {
            Ui.Find<SettingsGearButton>(form, g => true).PerformClick();
            var window = Ui.Get<Form>(form, "settingsWindow");
            Ui.Find<SettingsNavButton>(window, n => n.Text == page).PerformClick();
            return window;
        }
        static void Select(MainForm form, Camera camera)
        {
            var tree = Ui.Get<TreeView>(form, "cameras");
            tree.SelectedNode = tree.Nodes.Cast<TreeNode>().SelectMany(g => g.Nodes.Cast<TreeNode>()).First(n => ((Camera)n.Tag).Id == camera.Id);
        }

        [Fact]
        public void AfterARestartTheEmptyDemoWallTakesSavedCamerasAgain()
        {
            Ui.Run(() =>
            {
                var hof = Cam("Hof"); var tor = Cam("Tor");
                var saved = Ui.Saved(hof, tor); saved.Slots.AddRange(new[] { hof.Id, tor.Id });
                var form = Ui.Start(saved); var tiles = Tiles(form);
                Assert.All(tiles, t => Assert.Null(t.Camera));
                form.Drop(0, "camera:" + hof.Id);
                form.Drop(3, "camera:" + tor.Id);
                Assert.Equal(new[] { "Hof", null, null, "Tor" }, tiles.Take(4).Select(t => t.Camera?.Name));
                Assert.Equal(new[] { hof.Id, "", "", tor.Id }, form.Config.Slots.Take(4));
            });
        }
    }
}
