/*
 * Builds the settings window by moving the main toolbar's existing buttons into themed pages that
 * a sidebar switches between, so the toolbar keeps only a few controls plus a gear button that
 * opens the window. The license dialog runs asynchronous license actions through one shared
 * wrapper, which refreshes the shown state and stores the key encrypted after each action. Two
 * public methods flag a stream address as unusable or as rejected for GPU output and persist that
 * at once. Window-size changes restart a short timer, so stream qualities are re-chosen only once
 * resizing settles, with a first pass shortly after the form is shown.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalsaLor {
public partial class MainForm:Form {
 /// <summary>
 /// Needs the toolbar already filled, because `find` looks controls up in a snapshot of it by their
 /// untranslated text (`I18n.Original`), so lookups work in any active language. Adding a found
 /// control to a page re-parents it out of the toolbar. A text that matches nothing makes `find`
 /// return null, which `buttonRow` skips.
 /// </summary>
 void InitModernSettings(){
  // `OwnerDraw` hands painting to the Draw handler below, while Popup sets the size, so both must
  // use the same padding.
  settingsTips=new ToolTip{InitialDelay=350,ReshowDelay=100,AutoPopDelay=10000,ShowAlways=true,OwnerDraw=true,BackColor=Color.FromArgb(35,35,40),ForeColor=Theme.Text};
  settingsTips.Draw+=delegate(object s,DrawToolTipEventArgs e){
   e.DrawBackground();
   using(Pen border=new Pen(Color.FromArgb(90,55,60))) e.Graphics.DrawRectangle(border,0,0,e.Bounds.Width-1,e.Bounds.Height-1);
   TextRenderer.DrawText(e.Graphics,e.ToolTipText,settingsWindow.Font,new Rectangle(10,8,e.Bounds.Width-20,e.Bounds.Height-16),Theme.Text,TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak);
  };
  // Text wraps at 340 pixels and gets 20 and 16 added for the 10 and 8 pixel insets that Draw
  // uses, with the width capped at 360. For example, a measured 340×51 gives a 360×67 tooltip.
  settingsTips.Popup+=delegate(object s,PopupEventArgs e){
   string text=settingsTips.GetToolTip(e.AssociatedControl);
   Size measured=TextRenderer.MeasureText(text,settingsWindow.Font,new Size(340,0),TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak);
   e.ToolTipSize=new Size(Math.Min(360,measured.Width+20),measured.Height+16);
  };
  // The snapshot is an array because controls leave `toolbar.Controls` as they are re-parented and
  // removed, and enumerating the live collection meanwhile would fail.
  var old=toolbar.Controls.Cast<Control>().ToArray();
  Func<string,Control> find=delegate(string text){return old.FirstOrDefault(c=>I18n.Original(c)==text);};
  settingsWindow=new Form{};Theme.Form(settingsWindow);
  settingsWindow.Text="Einstellungen · SOLNEVO Camera Wall";
  settingsWindow.ClientSize=new Size(1030,720);settingsWindow.MinimumSize=new Size(920,600);
  settingsWindow.StartPosition=FormStartPosition.CenterParent;settingsWindow.ShowInTaskbar=false;
  // Sets DWM window attribute 20 to 1 once the handle exists; any failure of the native call is
  // ignored, so the window still opens.
  settingsWindow.HandleCreated+=delegate{try{int dark=1;DwmSetWindowAttribute(settingsWindow.Handle,20,ref dark,4);}catch{}};
  Panel header=new Panel{Dock=DockStyle.Top,Height=86,BackColor=Theme.Card,Padding=new Padding(25,15,24,14)};
  header.Controls.Add(new Label{Text="Einstellungen",Font=new Font("Segoe UI Semibold",20),ForeColor=Theme.Text,AutoSize=true,Location=new Point(25,12)});
  header.Controls.Add(new Label{Text="SOLNEVO Camera Wall · 2.2.3",Font=new Font("Segoe UI",9),ForeColor=Theme.Muted,AutoSize=true,Location=new Point(28,53)});
  FlowLayoutPanel sidebar=new FlowLayoutPanel{Dock=DockStyle.Left,Width=212,BackColor=Theme.Card,Padding=new Padding(16,18,16,12),FlowDirection=FlowDirection.TopDown,WrapContents=false};
  Panel content=new Panel{Dock=DockStyle.Fill,Padding=new Padding(24,22,24,20),BackColor=Theme.Bg};
  Panel footer=new Panel{Dock=DockStyle.Bottom,Height=65,BackColor=Theme.Card,Padding=new Padding(24,10,24,10)};
  // Closing only hides the window, so it is built once and reused on every open.
  Button close=Theme.Button("Schließen",delegate{settingsWindow.Hide();});ModernAction(close);close.Width=260;close.Dock=DockStyle.Right;
  footer.Controls.Add(close);
  footer.Controls.Add(new Label{Text="Änderungen werden automatisch gespeichert.",AutoSize=true,ForeColor=Theme.Muted,Location=new Point(24,25)});
  // The Fill panels are added before the edge-docked ones. WinForms docks later-added controls
  // first, so the sidebar, footer and header take their edges and the Fill panel gets the rest.
  Panel body=new Panel{Dock=DockStyle.Fill};body.Controls.Add(content);body.Controls.Add(sidebar);
  settingsWindow.Controls.Add(body);settingsWindow.Controls.Add(footer);settingsWindow.Controls.Add(header);
  // `pages[i]` and `navigation[i]` belong together because `page` appends to both lists in the
  // same call.
  var pages=new List<Panel>();var navigation=new List<SettingsNavButton>();var responsive=new List<FlowLayoutPanel>();
  // Creates a hidden auto-scrolling page with a card-style vertical stack and a sidebar button,
  // and returns the stack for callers to fill.
  Func<string,string,FlowLayoutPanel> page=delegate(string title,string hint){
   Panel scroll=new Panel{Tag="SettingsPage",Dock=DockStyle.Fill,AutoScroll=true,Visible=false};
   FlowLayoutPanel stack=new FlowLayoutPanel{Location=Point.Empty,AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Margin=Padding.Empty,Padding=new Padding(22),BackColor=Theme.Card};
   Label pageTitle=new Label{Text=title,AutoSize=true,Font=new Font("Segoe UI Semibold",16),ForeColor=Theme.Text,Margin=new Padding(0,0,0,10)};
   Label pageHint=new Label{Text=hint,AutoSize=true,ForeColor=Theme.Muted,Margin=new Padding(0,0,0,24)};
   stack.Controls.Add(pageTitle);stack.Controls.Add(pageHint);scroll.Controls.Add(stack);content.Controls.Add(scroll);pages.Add(scroll);responsive.Add(stack);
   SettingsNavButton nav=new SettingsNavButton{Text=title};navigation.Add(nav);sidebar.Controls.Add(nav);settingsTips.SetToolTip(nav,hint);
   // Shows only this page and highlights only its button, so exactly one page is visible after any
   // click.
   nav.Click+=delegate{for(int i=0;i<pages.Count;i++){bool active=pages[i]==scroll;pages[i].Visible=active;navigation[i].Selected=active;navigation[i].BackColor=active?Color.FromArgb(59,28,32):Theme.Card;navigation[i].Invalidate();}scroll.BringToFront();};
   // Guards against re-entry, because toggling `AutoScroll` and resizing the stack can raise
   // `Resize` or layout on the same page while `size` is still running.
   bool sizing=false;
   Action size=delegate{
    if(sizing) return;
    sizing=true;
    try{
     // Scrolling is off while the width is computed and the stack is resized, and it is turned
     // back on only after the new scroll range is set.
     scroll.AutoScroll=false;
     // Leaves 36 pixels beside the stack, with a floor of 490. A client width of 800 gives 764,
     // while 400 gives 490.
     int width=Math.Max(490,scroll.ClientSize.Width-36);
     stack.MinimumSize=new Size(width,0);
     stack.MaximumSize=new Size(width,0);
     stack.Width=width;
     foreach(Control child in stack.Controls){
      // Capping the width makes auto-sized labels wrap. With width 764 and the stack padding of 22
      // on each side, labels wrap at 718.
      if(child is Label){child.MaximumSize=new Size(width-stack.Padding.Horizontal-2,0);continue;}
      if(child is TableLayoutPanel){child.Width=width-stack.Padding.Horizontal;continue;}
      if(child is FlowLayoutPanel){
       // Nested rows get a fixed width so `WrapContents` can wrap their buttons. Buttons inside
       // are forced to 260 wide, and labels wrap 24 pixels inside the row.
       int contentWidth=width-stack.Padding.Horizontal;child.MinimumSize=new Size(contentWidth,0);child.MaximumSize=new Size(contentWidth,0);child.Width=contentWidth;
       foreach(Control inner in child.Controls){
        Button b=inner as Button;if(b!=null){b.Width=260;continue;}
        if(inner is Label) inner.MaximumSize=new Size(contentWidth-24,0);
       }
      }
     }
     stack.PerformLayout();
     // The stack's preferred height alone sets the vertical scroll range. The width of 0 adds no
     // extra horizontal range.
     scroll.AutoScrollMinSize=new Size(0,stack.PreferredSize.Height);
     scroll.AutoScroll=true;
     scroll.PerformLayout();
    }finally{sizing=false;}
   };
   scroll.Resize+=delegate{size();};
   // The stack is returned empty, so each control added later re-runs the sizing.
   stack.ControlAdded+=delegate{size();};
   size();
   return stack;
  };
  Action<FlowLayoutPanel,Control> add=delegate(FlowLayoutPanel target,Control control){control.Margin=new Padding(0,0,16,18);target.Controls.Add(control);};
  Action<FlowLayoutPanel,Control[]> row=delegate(FlowLayoutPanel target,Control[] controls){FlowLayoutPanel line=new FlowLayoutPanel{AutoSize=true,WrapContents=true,Margin=new Padding(0,0,0,10)};foreach(Control c in controls){c.Margin=new Padding(0,6,16,6);line.Controls.Add(c);}target.Controls.Add(line);};
  // Null entries are skipped, so an unfound toolbar button leaves no gap. `hints` is read at the
  // same index as `buttons`.
  Action<FlowLayoutPanel,Button[],string[]> buttonRow=delegate(FlowLayoutPanel target,Button[] buttons,string[] hints){FlowLayoutPanel line=new FlowLayoutPanel{AutoSize=true,WrapContents=true,Margin=Padding.Empty};for(int i=0;i<buttons.Length;i++){Button b=buttons[i];if(b==null) continue;ModernAction(b);settingsTips.SetToolTip(b,hints[i]);line.Controls.Add(b);}target.Controls.Add(line);};

  FlowLayoutPanel view=page("Ansicht und Raster","Lege fest, wie viele Kamerafenster gleichzeitig auf deinem Bildschirm Platz finden.");
  row(view,new Control[]{new Label{Text="Spalten",AutoSize=true},columns,new Label{Text="Zeilen",AutoSize=true},rows});
  buttonRow(view,new Button[]{(Button)find("Raster anwenden")},new string[]{"Übernimmt Spalten und Zeilen. Gespeicherte Kamerazuordnungen bleiben erhalten."});
  AddSavedViewSettings(view);

  FlowLayoutPanel performance=page("GPU und Leistung","Passe Bildausgabe und Live-Puffer an. Der Arbeitsmodus lässt mehr Ressourcen für deine anderen Programme frei.");
  add(performance,new Label{Text="Grafikkarte",AutoSize=true});
  // Takes the first CheckBox among the former toolbar controls. `First` throws if there is none.
  gpu.Width=270;row(performance,new Control[]{gpu,old.OfType<CheckBox>().First()});
  buttonRow(performance,new Button[]{(Button)find("GPU anwenden")},new string[]{"Startet die Liveansichten mit der ausgewählten Grafikkarte neu."});
  // Added as a direct child of the page, this panel is sized like any nested row, so its buttons
  // also become 260 wide.
  FlowLayoutPanel buffer=new FlowLayoutPanel{AutoSize=true,WrapContents=true,Margin=new Padding(0,14,0,0)};
  AddBufferSettings(buffer);performance.Controls.Add(buffer);
  AddQualitySettings(performance);
  settingsTips.SetToolTip(buffer,"Ein größerer Puffer kann kurze Netzwerkschwankungen ausgleichen. Das Livebild erscheint entsprechend später.");

  FlowLayoutPanel cameras=page("Kameras verwalten","Füge Kameras hinzu, suche Geräte im Netzwerk oder richte einen speziellen Kamerazugang ein.");
  string[] camera={"Kamera hinzufügen","Kameras suchen","Beste Auflösung","V380Pro einrichten","Alle Kameras anzeigen"};
  buttonRow(cameras,camera.Select(t=>(Button)find(t)).ToArray(),new string[]{"Kamera manuell eintragen und die Verbindung vor dem Speichern als Vorschau testen.","Sucht erreichbare ONVIF-Geräte und angeschlossene USB-Kameras.","Lädt die höchsten angebotenen ONVIF-Profile. Dabei werden die Liveansichten kurz neu verbunden.","Verbindet V380Pro-Geräte über ihren speziellen Kamerazugang.","Ordnet gespeicherte Kameras freien Feldern zu und vergrößert bei Bedarf das Raster."});
  FlowLayoutPanel media=page("Fotos und Videos","Wähle den gemeinsamen Medienordner. Eigene Foto- und Videoordner pro Kamera findest du im Rechtsklick-Menü des Kamerafensters.");
  Label mediaPath=new Label{Text=MediaFolder,AutoSize=true,ForeColor=Theme.Text,Margin=new Padding(0,0,0,20)};media.Controls.Add(mediaPath);
  // `media.Parent` is the page's scroll panel, so the shown folder is re-read every time the page
  // is shown or hidden, and after "Speicherort wählen", which leaves the page shown.
  media.Parent.VisibleChanged+=delegate{mediaPath.Text=MediaFolder;};
  find("Speicherort wählen").Click+=delegate{mediaPath.Text=MediaFolder;};
  buttonRow(media,new Button[]{(Button)find("Medienordner"),(Button)find("Speicherort wählen")},new string[]{"Öffnet den gemeinsamen Medienordner im Windows-Explorer.","Ändert den Standardordner für neue Fotos und Videos. Eigene Kameraordner bleiben erhalten."});
  AddMediaLibrarySettings(media);
  AddRetentionSettings(media);
  FlowLayoutPanel language=page("Sprache","Wähle die Sprache für die Oberfläche. Die Auswahl wird für diesen Benutzer gespeichert.");
  PkComboBox setLanguage=new PkComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=300};setLanguage.Items.AddRange(I18n.Names);
  // An unknown saved code gives -1 from `IndexOf`, which falls back to the first language.
  // `I18n.Names` and `I18n.Codes` must share order.
  setLanguage.SelectedIndex=Math.Max(0,Array.IndexOf(I18n.Codes,Config.Language));
  add(language,setLanguage);
  // The configuration is updated before `I18n.Language`, so the list refresh and the save both see
  // the new language.
  setLanguage.SelectedIndexChanged+=delegate{Config.Language=I18n.Codes[setLanguage.SelectedIndex];I18n.Language=Config.Language;RefreshList();Save();};

  FlowLayoutPanel license=page("Lizenz und Updates","Prüfe deine Freigabe oder suche nach einer neuen Version. Eine Demo zeigt bis zu sechs Kameras.");
  // Every button later added to this panel gets the modern style, the standard width and a shared
  // tooltip.
  settingsActions=new FlowLayoutPanel{AutoSize=true,WrapContents=true,Margin=Padding.Empty};
  settingsActions.ControlAdded+=delegate(object s,ControlEventArgs e){Button b=e.Control as Button;if(b!=null){ModernAction(b);b.Width=260;settingsTips.SetToolTip(b,"Lizenz aktivieren, online prüfen und automatische Softwareupdates verwalten.");}};
  license.Controls.Add(settingsActions);
  Button help=(Button)find("Hilfe");ModernAction(help);settingsTips.SetToolTip(help,"Öffnet die Kurzhilfe für Bedienung, Aufnahmen und Kamerazuordnung.");settingsActions.Controls.Add(help);

  // Leaves only the title, full-screen and pause controls in the toolbar. Controls already moved
  // to pages fail the `Parent` test and are untouched.
  foreach(Control control in old) if(control.Parent==toolbar && !I18n.Original(control).StartsWith("SOLNEVO  /  CAMERA WALL") && I18n.Original(control)!="Vollbild · F11" && I18n.Original(control)!="Live pausieren / weiter") toolbar.Controls.Remove(control);
  // PerformClick does nothing while the window is hidden, so OnClick chooses the first page.
  InvokeOnClick(navigation[0],EventArgs.Empty);
  // A user close is turned into a hide. Once `closing` is set, or for any other close reason, the
  // close goes through.
  settingsWindow.FormClosing+=delegate(object s,FormClosingEventArgs e){if(!closing && e.CloseReason==CloseReason.UserClosing){e.Cancel=true;settingsWindow.Hide();}};
  SettingsGearButton gear=new SettingsGearButton{Size=new Size(42,38),Margin=new Padding(4),AccessibleName="Einstellungen"};
  settingsTips.SetToolTip(gear,"Einstellungen für Ansicht, Leistung, Kameras, Medien und Lizenz");
  gear.Click+=delegate{if(settingsWindow.Visible) settingsWindow.Activate();else settingsWindow.Show(this);};
  // Index 1 puts the gear second among the toolbar controls.
  toolbar.Controls.Add(gear);toolbar.Controls.SetChildIndex(gear,1);
  // The window is normally only hidden, so it and the tooltip are released with the main form.
  FormClosed+=delegate{settingsTips.Dispose();settingsWindow.Dispose();};
 }
 void ShowModernLicense(){
  // Without the license object nothing can be shown, so the user only gets a notice.
  if(pkLicense==null){Notice("Lizenzverwaltung wird vorbereitet …");return;}
  using(Form dialog=new Form{}){
  Theme.Form(dialog);dialog.Icon=Icon;dialog.Text="SOLNEVO Camera Wall · Lizenz & Updates";dialog.ClientSize=new Size(760,650);
  dialog.StartPosition=FormStartPosition.CenterParent;dialog.FormBorderStyle=FormBorderStyle.FixedDialog;dialog.MaximizeBox=false;
  FlowLayoutPanel body=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(24),FlowDirection=FlowDirection.TopDown,WrapContents=false};dialog.Controls.Add(body);
  body.Controls.Add(new Label{Text="Lizenz & Updates",Font=new Font("Segoe UI Semibold",18),AutoSize=true,UseMnemonic=false,Margin=new Padding(0,0,0,12)});
  var stateLabel=new Label{Width=690,Height=100,ForeColor=Theme.Text,Margin=new Padding(0,0,0,12)};body.Controls.Add(stateLabel);
  body.Controls.Add(new Label{Text="Lizenzschlüssel",AutoSize=true,Margin=new Padding(0,0,0,8)});
  var key=new TextBox{Width=690,UseSystemPasswordChar=true,Margin=new Padding(0,0,0,12)};body.Controls.Add(key);
  // The key is stored protected through `Vault`. Missing files and read or unprotect failures
  // leave the box empty.
  string keyFile=Path.Combine(Store.Folder,"activation-key.dpapi");
  try{if(File.Exists(keyFile)) key.Text=Vault.Open(File.ReadAllText(keyFile));}catch{}
  FlowLayoutPanel keyActions=new FlowLayoutPanel{Width=690,Height=58,Margin=Padding.Empty};
  Button reveal=Theme.Button("Schlüssel anzeigen",delegate{key.UseSystemPasswordChar=!key.UseSystemPasswordChar;});
  Button copy=Theme.Button("Schlüssel kopieren",delegate{if(key.Text.Length>0){Clipboard.SetText(key.Text);Notice("Lizenzschlüssel wurde kopiert.");}});
  ModernAction(reveal);ModernAction(copy);keyActions.Controls.Add(reveal);keyActions.Controls.Add(copy);body.Controls.Add(keyActions);
  FlowLayoutPanel actions=new FlowLayoutPanel{Width=690,Height=116,Margin=Padding.Empty};
  Button activate=null,check=null,deactivate=null;
  // Declared before assignment so the delegates can refer to each other and to buttons created
  // later. `refresh` first runs only after `activate` and `deactivate` exist.
  Action refresh=null;Func<Func<Task<bool>>,Task>runLicenseAction=null;
  // A non-empty key counts as active, so exactly one of Activate and Sign out is visible.
  refresh=delegate{stateLabel.Text=pkLicense.Message+(pkLicense.CustomerName.Length==0?"":"\r\n"+pkLicense.CustomerName);bool active=pkLicense.Key.Length>0;activate.Visible=!active;deactivate.Visible=active;};
  runLicenseAction=async delegate(Func<Task<bool>> task){
   // After every action, success or not, the current key is written protected, the state is
   // refreshed and the box is cleared. The notice shows either a success text or `Message`.
   try{bool ok=await task();File.WriteAllText(keyFile,Vault.Seal(pkLicense.Key));refresh();if(!closing)Notice(ok?(pkLicense.IsDemoLicense?"SOLNEVO  /  CAMERA WALL · 10 YEARS DEMO ist freigeschaltet.":"Lizenz wurde aktiviert."):pkLicense.Message);key.Text="";}
   catch(Exception ex){if(!closing)Notice("Lizenzaktion fehlgeschlagen: "+ex.Message);}};
  activate=Theme.Button("Aktivieren",async delegate{await runLicenseAction(async delegate(){return await pkLicense.Activate(key.Text);});});
  check=Theme.Button("Online prüfen",async delegate{await runLicenseAction(async delegate(){return await pkLicense.Check(true);});});
  deactivate=Theme.Button("Gerät abmelden",async delegate{
   DialogResult confirm=MessageBox.Show("Diese Verbindung wird von diesem Gerät gelöst. Die Lizenz bleibt am selben Computer erhalten.\r\n\r\nGerät jetzt abmelden?","Lizenz abmelden",MessageBoxButtons.OKCancel,MessageBoxIcon.Question);
   if(confirm!=DialogResult.OK)return;await runLicenseAction(async delegate(){return await pkLicense.Deactivate();});});
  foreach(Button control in new[]{activate,check,deactivate}){ModernAction(control);actions.Controls.Add(control);}body.Controls.Add(actions);
  // Enabling is checked once for the loaded key and re-checked when the text changes, based on
  // non-blank input while no license call is running.
  key.TextChanged+=delegate{activate.Enabled=key.Text.Trim().Length>0 && !pkLicense.Busy;};
  activate.Enabled=key.Text.Trim().Length>0 && !pkLicense.Busy;
  var automatic=new PkCheckBox{Text="Softwareupdates automatisch prüfen und installieren",Checked=Config.AutomaticUpdates,AutoSize=true,Margin=new Padding(0,5,0,18)};
  automatic.CheckedChanged+=delegate{Config.AutomaticUpdates=automatic.Checked;Save();};body.Controls.Add(automatic);
  Button update=Theme.Button("Jetzt nach Updates suchen",async delegate{
   // `Busy` prevents overlapping checks. The finally block clears it unless the application is
   // closing.
   if(pkLicense.Busy)return;pkLicense.Busy=true;
   try{
    bool result=await PkUpdates.Check(Store.Folder,NoticeThreadsafe);
    // With automatic updates on, a loaded update is installed, which closes the main form.
    if(Config.AutomaticUpdates && result){PkUpdates.Install();Close();}else if(!closing)Notice(PkUpdates.Message);
   }catch(Exception ex){if(!closing)Notice("Updateprüfung fehlgeschlagen: "+ex.Message);}
   finally{if(!closing)pkLicense.Busy=false;}});
  ModernAction(update);body.Controls.Add(update);
  body.Controls.Add(new Label{Text="Der Server zeigt Schlüssel nur bei der Erstellung vollständig.\nEin bereits lokal gespeicherter Schlüssel kann hier angezeigt oder kopiert werden.",Width=690,Height=42,ForeColor=Theme.Muted,Margin=new Padding(0,4,0,8)});
  // State is filled before the modal dialog opens, and the `using` block disposes the dialog when
  // it closes.
  refresh();dialog.ShowDialog(this);
  }
 }
 /// <summary>
 /// Flags every variant with this exact URL, not just the first, plus the overview if it matches,
 /// then saves. With no match the method only saves.
 /// </summary>
 public void RememberUnavailableOverview(Camera camera,string address){
  foreach(StreamVariant v in camera.StreamVariants) if(v.Url==address)v.Unavailable=true;
  if(camera.OverviewUrl==address)camera.OverviewUnavailable=true;
  Save();
 }
 /// <summary>
 /// Same matching as above, but the flag records that GPU output was rejected for that address.
 /// </summary>
 public void RejectOverviewGpu(Camera camera,string address){
  foreach(StreamVariant v in camera.StreamVariants) if(v.Url==address)v.GpuRejected=true;
  if(camera.OverviewUrl==address)camera.OverviewGpuRejected=true;
  Save();
 }
 void InitAdaptiveQuality(){
  // 600 ms debounce, restarted by `QueueQualityChoice`.
  qualitySizeTimer=new Timer{Interval=600};
  // Timer-driven runs go through `QualitySizeTimer`, the first pass after showing straight to the tiles.
  qualitySizeTimer.Tick+=QualitySizeTimer;
  FormClosed+=delegate{qualitySizeTimer.Stop();qualitySizeTimer.Dispose();};
  // Waits 1.4 s after the form first appears, then skips the pass if the application began closing
  // meanwhile.
  Shown+=async delegate{
   await Task.Delay(1400);
   if(!closing)await ApplyQualityToTiles();
  };
 }
 public void QueueQualityChoice(){
  // Does nothing before `InitAdaptiveQuality` created the timer, while closing, or while minimized
  // with no floating views to size for.
  if(qualitySizeTimer==null||closing||(WindowState==FormWindowState.Minimized&&!HasVisibleFloatingViews))return;
  // Stop followed by Start resets the countdown, so a burst of resizes leads to a single choice
  // 600 ms after the last one.
  qualitySizeTimer.Stop();qualitySizeTimer.Start();
 }
}}
