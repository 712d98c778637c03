/*
 * Adds or edits one camera: its name, the stream address, and for ONVIF devices the device service
 * whose profiles can be listed with user and password; choosing a profile sets the stream address
 * and the video source. The stream address is sealed by Camera.Url. A test button plays the
 * entered values in CameraPreview before anything is saved. OK writes into the given camera, or
 * into a new one when none was given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalsaLor
{
    public class CameraDialog : Form
    {
        public readonly Camera Camera;
        TextBox name, url, service, user, password;
        PkComboBox profiles;
        PkCheckBox cpu;
        Label status;
        string kind, sourceId;

        /// <summary>
        /// A found camera prefills name and kind; an ONVIF find's address is its device service,
        /// a USB find's address is the stream itself.
        /// </summary>
        public CameraDialog(Camera camera, FoundCamera found)
        {
            Camera = camera ?? new Camera();
            kind = Camera.Kind; sourceId = Camera.SourceId;
            Theme.Form(this);
            Text = camera == null ? "Kamera hinzufügen" : "Kamera bearbeiten";
            ClientSize = new Size(700, 470); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 10 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            name = new TextBox { Text = Camera.Name, Dock = DockStyle.Fill };
            url = new TextBox { Text = Camera.Url, Dock = DockStyle.Fill };
            service = new TextBox { Text = Camera.DeviceService, Dock = DockStyle.Fill };
            user = new TextBox { Dock = DockStyle.Fill };
            password = new TextBox { UseSystemPasswordChar = true, Dock = DockStyle.Fill };
            Uri old;
            if (Uri.TryCreate(Camera.Url, UriKind.Absolute, out old) && old.UserInfo != "")
            {
                string[] parts = old.UserInfo.Split(new[] { ':' }, 2);
                user.Text = Uri.UnescapeDataString(parts[0]); password.Text = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            }
            if (found != null)
            {
                name.Text = found.Name; kind = found.Kind;
                if (found.Kind == "USB") url.Text = found.Address; else service.Text = found.Address;
            }
            profiles = new PkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            profiles.SelectedIndexChanged += (s, e) =>
            {
                var profile = profiles.SelectedItem as FoundCamera;
                if (profile != null) { url.Text = profile.Address; sourceId = profile.Source; }
            };
            var load = Theme.Button("Profile laden", async (s, e) => await LoadProfiles());
            cpu = new PkCheckBox { Text = "CPU-Dekodierung erlauben", Checked = Camera.AllowCpu, AutoSize = true };
            string[] labels = { "Name", "Streamadresse", "ONVIF-Gerätedienst", "Benutzer", "Passwort", "ONVIF-Profil" };
            Control[] fields = { name, url, service, user, password, profiles };
            for (int i = 0; i < fields.Length; i++)
            {
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                table.Controls.Add(new Label { Text = labels[i], AutoSize = true }, 0, i); table.Controls.Add(fields[i], 1, i);
            }
            table.Controls.Add(load, 0, 6); table.Controls.Add(cpu, 1, 6);
            status = new Label { Text = "Ohne CPU-Dekodierung stoppt das Feld, wenn kein GPU-Decoder verfügbar ist.", Dock = DockStyle.Fill, ForeColor = Theme.Muted };
            table.Controls.Add(status, 0, 7); table.SetColumnSpan(status, 2); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            var test = Theme.Button("Einstellungen testen", (s, e) =>
            {
                using (var preview = new CameraPreview(url.Text.Trim(), kind, cpu.Checked, Camera.UsbOptions, Camera.Rotation)) preview.ShowDialog(this);
            });
            var save = Theme.Button("Speichern", (s, e) => Accept());
            var cancel = Theme.Button("Abbrechen", (s, e) => { DialogResult = DialogResult.Cancel; Close(); });
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { test, save, cancel });
            table.Controls.Add(buttons, 0, 8); table.SetColumnSpan(buttons, 2);
            Controls.Add(table); AcceptButton = save; CancelButton = cancel;
        }

        /// <summary>
        /// Lists the device's profiles off the UI thread; a failure shows its message.
        /// </summary>
        async Task LoadProfiles()
        {
            status.Text = "ONVIF-Profile werden geladen …";
            try
            {
                string endpoint = service.Text.Trim(), login = user.Text, secret = password.Text;
                List<FoundCamera> found = await Task.Run(() => Onvif.Profiles(endpoint, login, secret));
                profiles.Items.Clear();
                foreach (var profile in found) profiles.Items.Add(profile);
                status.Text = found.Count + " Profile gefunden.";
                if (found.Count > 0) profiles.SelectedIndex = 0;
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }

        void Accept()
        {
            if (name.Text.Trim() == "" || url.Text.Trim() == "") { status.Text = "Name und Streamadresse eingeben."; return; }
            Camera.Name = name.Text.Trim(); Camera.Kind = kind; Camera.Url = url.Text.Trim();
            Camera.DeviceService = service.Text.Trim(); Camera.SourceId = sourceId; Camera.AllowCpu = cpu.Checked;
            DialogResult = DialogResult.OK; Close();
        }
    }
}
