/*
 * Two start-up checks on a main window that Ui.Start builds over saved settings. With two saved
 * cameras, the unactivated program shows a six-tile demo wall, a badge naming that limit, both
 * cameras in the tree and a 3 × 2 footer. Editing a camera through its dialog changes that same
 * Camera object and writes the new name to the store.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CalsaLor.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowStartsWithDemoWallCameraListAndLicenceBadge()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Saved(new Camera { Name = "Hof", Url = "http://127.0.0.1:1/a.ts" }, new Camera { Name = "Tor", Url = "http://127.0.0.1:1/b.ts" }));
                var badge = Ui.Get<Button>(form, "licenseBadge");
                Ui.Until(() => badge.Text == "Nicht aktiviert · 6 Kameras", what: "the demo badge");
                Assert.Equal(6, Ui.Get<List<Tile>>(form, "tiles").Count);
                // The tree groups its cameras one level down, so the names are gathered from the
                // children of every top node and sorted, since the order of the groups is not
                // checked.
                var names = Ui.Get<TreeView>(form, "cameras").Nodes.Cast<TreeNode>().SelectMany(g => g.Nodes.Cast<TreeNode>()).Select(n => n.Text).ToList();
                Assert.Equal(new[] { "Hof", "Tor" }, names.OrderBy(n => n));
                var footer = Ui.Get<Label>(form, "footer");
                Ui.Until(() => footer.Text.StartsWith("3 × 2 Felder   ·   2 gespeicherte Kameras"), what: "the footer figures");
            });
        }

        [Fact]
        public void EditingACameraChangesThatSameCameraAndStoresIt()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Saved(new Camera { Name = "Hof", Url = "http://127.0.0.1:1/a.ts" }));
                var camera = form.Config.Cameras[0];
                Ui.InDialog<CameraDialog>(() => form.Edit(camera), d =>
                {
                    Assert.Equal("http://127.0.0.1:1/a.ts", Ui.Get<TextBox>(d, "url").Text);
                    Ui.Get<TextBox>(d, "name").Text = "Einfahrt";
                    Ui.Get<PkCheckBox>(d, "cpu").Checked = true;
                    Ui.Find<Button>(d, b => b.Text == "Speichern").PerformClick();
                });
                // Assert.Same proves the dialog edited the existing Camera instead of replacing it
                // with a copy in the list.
                Assert.Same(camera, form.Config.Cameras.Single());
                Assert.True(camera.AllowCpu);
                Assert.Equal("Einfahrt", Store.Load().Cameras.Single().Name);
            });
        }
    }
}
