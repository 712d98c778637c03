/*
 * Main window of the video wall. It builds the toolbar, camera sidebar, footer and a grid of
 * tiles, and binds each grid cell to the camera whose Id is in the matching entry of Config.Slots.
 * Build recreates every tile from Config.Columns, Rows and Slots. Swap, Drop, Clear and RebindTile
 * change single slots in place, and each change ends in Save. A 1.5 s timer ticks the tiles and
 * rewrites the footer metrics, while a 250 ms timer starts queued tiles one at a time.
 * SuspendStreams pauses live view without stopping tiles that are recording, and re-queues the
 * tiles when live view resumes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;
using SharpDX.Direct3D11;
using DX = SharpDX.DXGI;
namespace CalsaLor
{
    public partial class MainForm : Form
    {
        private readonly bool onlineServices;
        public Settings Config;
        TreeView cameras;
        TableLayoutPanel grid;
        Panel wall;
        FlowLayoutPanel toolbar;
        Panel side;
        Label footer;
        NumericUpDown columns,rows;
        ComboBox gpu;
        /// <summary>
        /// startQueue holds tiles waiting to start, and startTimer takes one per tick, so 12 bound
        /// tiles need about 12 × 250 ms = 3 s before all have started.
        /// </summary>
        Timer timer,startTimer;readonly List<Tile>tiles=new List<Tile>();readonly Queue<Tile>startQueue=new Queue<Tile>();
        Tile zoomed;bool closing,full,suspended,paused;FormBorderStyle oldBorder;
        /// <summary>
        /// Baseline for the CPU figure: each timer tick compares the process's processor time and
        /// wall clock against these values and then moves them forward.
        /// </summary>
        private TimeSpan lastCpu=Process.GetCurrentProcess().TotalProcessorTime;
        private DateTime lastCpuAt=DateTime.UtcNow;
        private double cpuPercent;
        private Button sidebarHandle;
        private string notice="";DateTime noticeUntil;
        private Form settingsWindow;FlowLayoutPanel settingsActions;Button undoButton;bool recordingChange;
        private LicenseClient pkLicense;
        private Task<LicenseClient> pkLocalLicense;
        private Timer pkTimer;
        private bool pkChecking;private bool updateChecking;Button licenseButton;readonly HashSet<Tile> demoHeld=new HashSet<Tile>();Form videoFullscreen;
        Timer videoInputTimer;ToolTip settingsTips;
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int length);
        private bool qualityBusy;private Timer qualitySizeTimer;Button licenseBadge;ToolTip licenseBadgeTip;
        ComboBox viewSelector;
        bool populatingViews;int frameCacheCursor;
        Timer retentionTimer;bool retentionBusy;Func<RetentionPolicy> Proposed;
        GpuWall gpuWall;
        bool workspaceReady;Timer workspaceSaveTimer;FormWindowState lastWindowState;FormWindowState beforeFullscreenState;Rectangle beforeFullscreenBounds;
        Timer recordingInfoTimer;bool metricsBusy;DateTime nextMetricsUtc;
        readonly Dictionary<Tile,FloatingView>floatingViews=new Dictionary<Tile,FloatingView>();
        bool preservingFloating;
        /// <summary>
        /// Each running ffmpeg recorder holds three pool workers for its whole life (its output and
        /// error reads and its exit wait), and Mono's pool adds workers only slowly, so the minimum
        /// is raised once before the first window, leaving room for the work queued behind them.
        /// </summary>
        static MainForm(){System.Threading.ThreadPool.GetMinThreads(out int workers,out int io);System.Threading.ThreadPool.SetMinThreads(Math.Max(workers,64),io);}
        /// <summary>
        /// With onlineServices false, the licence is only loaded locally and no online check or
        /// automatic update runs.
        /// </summary>
        public MainForm(Settings cfg,bool onlineServices=true)
        {
            // Config.Normalize runs before any control reads Columns, Rows, Slots or Adapter.
            this.onlineServices=onlineServices;Config=cfg;Config.Normalize();I18n.Language=cfg.Language;Theme.Form(this);Text="SOLNEVO Camera Wall · 2.2.3"; MinimumSize=new Size(1000,650);Size=new Size(1600,950);StartPosition=FormStartPosition.CenterScreen;KeyPreview=true;
            toolbar=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Height=128,Padding=new Padding(12,8,8,4),WrapContents=true,BackColor=Theme.Card};
            toolbar.Controls.Add(new Label{Text="SOLNEVO  /  CAMERA WALL  ·  v2.2.3",AutoSize=true,Font=new Font("Segoe UI Semibold",14),ForeColor=Theme.Accent,Margin=new Padding(2,7,18,0)});
            toolbar.Controls.Add(new Label{Text="Spalten",AutoSize=true,Margin=new Padding(8,12,2,0)});columns=new PkNumeric{Minimum=1,Maximum=12,Value=cfg.Columns,Width=48,Margin=new Padding(3,8,5,0)};toolbar.Controls.Add(columns);
            toolbar.Controls.Add(new Label{Text="Zeilen",AutoSize=true,Margin=new Padding(8,12,2,0)});rows=new PkNumeric{Minimum=1,Maximum=12,Value=cfg.Rows,Width=48,Margin=new Padding(3,8,5,0)};toolbar.Controls.Add(rows);
            toolbar.Controls.Add(Theme.Button("Raster anwenden",(s,e)=>ApplyGrid()));
            // A saved adapter that matches none of the four items leaves SelectedIndex at -1,
            // which falls back to index 3, the automatic entry.
            gpu=new PkComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=115,Margin=new Padding(12,9,3,0)};gpu.Items.AddRange(new object[]{"NVIDIA","Intel","AMD","Automatisch"});gpu.SelectedItem=cfg.Adapter;if(gpu.SelectedIndex<0)gpu.SelectedIndex=3;toolbar.Controls.Add(gpu);
            toolbar.Controls.Add(Theme.Button("GPU anwenden",(s,e)=>{Config.Adapter=(string)gpu.SelectedItem;Save();Build();}));
            // The search runs on the thread pool; a chosen camera is added through CameraDialog.
            toolbar.Controls.Add(Theme.Button("Kamera hinzufügen",(s,e)=>Edit(null)));toolbar.Controls.Add(Theme.Button("Kameras suchen",async(s,e)=>await DiscoverCamerasAsync()));
            toolbar.Controls.Add(Theme.Button("Beste Auflösung",async(s,e)=>await CheckUnsafeProfilesAsync()));toolbar.Controls.Add(Theme.Button("Vollbild · F11",(s,e)=>Full()));toolbar.Controls.Add(Theme.Button("Hilfe",(s,e)=>Help()));
            var work=new PkCheckBox{Text="Arbeitsmodus",Checked=Config.WorkMode,AutoSize=true,Margin=new Padding(9,12,3,0)};work.CheckedChanged+=(s,e)=>{Config.WorkMode=work.Checked;SetPriority();Save();};toolbar.Controls.Add(work);
            toolbar.Controls.Add(Theme.Button("Live pausieren / weiter",(s,e)=>SetLivePaused(!paused)));
            // On each resize the suspension state is set back to the paused flag, so a suspension
            // stays in place only while paused is true.
            SetPriority();Resize+=(s,e)=>{if(timer!=null)SuspendStreams(paused);};
            toolbar.Controls.Add(Theme.Button("V380Pro einrichten",(s,e)=>ConfigureV380()));
            // Maintenance.ActivateAll may change Config.Columns and Rows, so the spinners are
            // synced before Build uses them.
            toolbar.Controls.Add(Theme.Button("Alle Kameras anzeigen",(s,e)=>{Maintenance.ActivateAll(Config);columns.Value=Config.Columns;rows.Value=Config.Rows;Save();RefreshList();Build();}));
            side=new Panel{Dock=DockStyle.Left,Width=235,Padding=new Padding(12,12,6,6)};
            var sideLabel=new Label{Text="KAMERAS",Dock=DockStyle.Top,Height=28,ForeColor=Theme.Muted};
            var sideHelp=new Label{Text="Kamera ins Feld ziehen.\nZum Tauschen den Feldtitel ziehen.\nDoppelklick auf Titel: Großansicht.",Dock=DockStyle.Bottom,Height=90,ForeColor=Theme.Muted};
            InitCameraTree();
            var scan=Theme.Button("↻  Kameras aktualisieren",async(s,e)=>await CheckUnsafeProfilesAsync());
            scan.Dock=DockStyle.Bottom;scan.Height=40;
            side.Controls.Add(cameras);side.Controls.Add(sideLabel);side.Controls.Add(sideHelp);side.Controls.Add(scan);

            footer=new Label{Dock=DockStyle.Bottom,Height=30,ForeColor=Theme.Muted,Padding=new Padding(12,5,0,0)};
            wall=new Panel{Dock=DockStyle.Fill,Padding=new Padding(6,10,10,6)};
            // The Fill panel is added first, and WinForms docks controls in reverse order, so the
            // wall gets the space left after the toolbar, footer and sidebar.
            Controls.Add(wall);Controls.Add(side);Controls.Add(footer);Controls.Add(toolbar);
            // CPU % is the change in processor time divided by elapsed seconds and by core count.
            // For example, 0.6 s of CPU over 1.5 s on 4 cores gives 0.6/1.5/4×100 = 10 %.
            // Math.Max(.1) keeps the divisor from being zero.
            timer=new Timer{Interval=1500};timer.Tick+=(s,e)=>{if(!suspended)foreach(Tile t in tiles){t.Tick();}var p=Process.GetCurrentProcess();TimeSpan cpu=p.TotalProcessorTime;DateTime now=DateTime.UtcNow;cpuPercent=(cpu-lastCpu).TotalSeconds/Math.Max(.1,(now-lastCpuAt).TotalSeconds)/Environment.ProcessorCount*100;lastCpu=cpu;lastCpuAt=now;footer.Text=(suspended?"PAUSIERT   ·   ":"")+(grid==null?Config.Columns:grid.ColumnCount)+" × "+(grid==null?Config.Rows:grid.RowCount)+" Felder   ·   "+Config.Cameras.Count+" gespeicherte Kameras   ·   "+tiles.Count(t=>t.Player!=null&&t.Player.Hardware)+" "+I18n.T("GPU-Bilder")+"   ·   "+HardwareDecoderCount+" "+I18n.T("GPU-Decoder")+"   ·   CPU "+cpuPercent.ToString("0.0")+" %   ·   RAM "+(p.WorkingSet64/1048576)+" MB   ·   "+Config.Adapter;};
            // Disposed tiles are dequeued but never started. The timer stops itself once the queue
            // is empty, and while suspended it leaves the queue untouched.
            startTimer=new Timer{Interval=250};startTimer.Tick+=(s,e)=>{if(suspended)return;if(startQueue.Count>0){Tile t=startQueue.Dequeue();if(!t.IsDisposed)t.Start();}else{startTimer.Stop();}};
            InitMainFeatures();
            InitSettingsToolbar();
            InitUndo();InitPkServices();InitGpuWall();InitVideoInteractions();InitAdaptiveQuality();InitSavedViews();InitRetention();InitWorkspace();InitRecordingInfo();InitFloatingViews();
            // This second tick handler runs after the metrics handler, so an unexpired notice
            // replaces the footer text. On closing, the closing flag is set before the timers
            // stop, the config is saved and every tile is stopped.
            timer.Tick+=(s,e)=>{CheckRecordings();if(DateTime.UtcNow<noticeUntil)footer.Text=notice;};Shown+=async(s,e)=>{Activate();InitializeLicenseAsync();await LoadDiscoveredCamerasAtStartupAsync();};FormClosing+=(s,e)=>{closing=true;timer.Stop();startTimer.Stop();Save();foreach(Tile t in tiles){t.Stop();}};
            // Escape leaves the zoomed view first, and leaves fullscreen only when no tile is
            // zoomed.
            KeyDown+=(s,e)=>{if(e.KeyCode==Keys.F11){Full();e.Handled=true;}if(e.KeyCode==Keys.Escape){if(zoomed!=null)Zoom(zoomed);else if(full)Full();}};
        }
        /// <summary>
        /// CaptureWorkspace and SyncViewSelection run before writing so the stored config includes
        /// layout and view state. Any failure is swallowed and only reported in the footer.
        /// </summary>
        void Save(){if(closing&&IsDisposed)return;try{CaptureWorkspace();SyncViewSelection();Store.Save(Config);}catch{footer.Text="Speichern fehlgeschlagen. Schreibrechte prüfen.";}}
        /// <summary>
        /// A failure to change the process priority is ignored, and the current priority stays.
        /// </summary>
        void SetPriority(){try{Process.GetCurrentProcess().PriorityClass=Config.WorkMode?ProcessPriorityClass.BelowNormal:ProcessPriorityClass.Normal;}catch{}}
        void SuspendStreams(bool suspend)
        {
            // Calling this with the current state does nothing, so repeated resize events cost
            // nothing.
            if(suspended==suspend)return;suspended=suspend;
            if(suspend)
            {
                // Clearing the queue keeps pending tiles from starting while paused.
                startQueue.Clear();
                foreach(Tile t in tiles)
                {
                    // Recording tiles keep their connection. Only the video surface is hidden so
                    // the recording continues.
                    if(t.Recording!=null)
                    {
                        t.Surface.Visible=false;
                        t.SetStatus("Live pausiert · Aufnahme läuft weiter",Theme.Warn);
                        continue;
                    }
                    t.Stop();
                    if(t.Camera!=null)
                        t.SetStatus("Pausiert · keine aktive Videoverbindung",Theme.Muted);
                }
            }
            else
            {
                foreach(Tile t in tiles)
                    t.Surface.Visible=true;
                // Resume queues only visible, bound and unblocked tiles. Tiles with no camera stay
                // idle.
                foreach(Tile t in tiles.Where(t=>t.Visible&&t.Camera!=null&&!t.Blocked))
                    startQueue.Enqueue(t);
                startTimer.Start();
            }
        }
        void SplitCamera()
        {
            // Cancel aborts. Yes means the images sit side by side (3 columns × 1 row), No means
            // stacked (1 × 3).
            Camera c=SelectedCamera;if(c==null)return;DialogResult r=UiMessage.Show(this,"Liegen die drei Bilder NEBENEINANDER?\nJa: links / Mitte / rechts.\nNein: oben / Mitte / unten.\n\nNur für einen Stream, der bereits alle drei Bilder enthält. Für getrennte Kamerakanäle deren eigene ONVIF-Profile verwenden.","Drei Teilansichten",MessageBoxButtons.YesNoCancel);if(r==DialogResult.Cancel)return;
            // Each new view copies the source's name, kind, Secret, DeviceService and AllowCpu,
            // and gets CropIndex 0, 1 or 2 within the crop grid.
            for(int i=0;i<3;i++)Config.Cameras.Add(new Camera{Name=c.Name+" · Bild "+(i+1),Kind=c.Kind,Secret=c.Secret,DeviceService=c.DeviceService,AllowCpu=c.AllowCpu,CropColumns=r==DialogResult.Yes?3:1,CropRows=r==DialogResult.Yes?1:3,CropIndex=i});
            Save();RefreshList();UiMessage.Show(this,"Drei getrennt zuordenbare Ansichten wurden erstellt. Sie liegen links in der Kameraliste. Der Ausschnitt wird über die GPU angezeigt.");
        }
        void RefreshList()
        {
            RefreshCameraTree();
        }

        /// <summary>
        /// The spinner values are normalized before saving, so out-of-range values are corrected
        /// before Build.
        /// </summary>
        void ApplyGrid(){Config.Columns=(int)columns.Value;Config.Rows=(int)rows.Value;Config.Normalize();Save();Build();}
        /// <summary>
        /// Fullscreen video and floating views are closed and all tiles are disposed before the new
        /// grid is created. Floating views are restored after it is built.
        /// </summary>
        void Build()
        {
            if(videoFullscreen!=null)
                videoFullscreen.Close();
            CloseFloatingViews(true);
            zoomed=null;startQueue.Clear();startTimer.Stop();
            foreach(Tile t in tiles)
            {
                t.Dispose();
            }
            tiles.Clear();if(grid!=null){wall.Controls.Remove(grid);grid.Dispose();}
            // In demo mode the grid is always 3 × 2 and the saved slot ids are not used. Tag
            // records whether the grid was built in demo mode.
            int columns=DemoMode?3:Config.Columns,rows=DemoMode?2:Config.Rows;grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=columns,RowCount=rows,Tag=DemoMode,BackColor=Theme.Bg,Margin=Padding.Empty};
            // Every column and row gets an equal percentage, for example 4 columns get 25 % each.
            for(int c=0;c<columns;c++)grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/columns));
            for(int r=0;r<rows;r++)grid.RowStyles.Add(new RowStyle(SizeType.Percent,100f/rows));grid.SuspendLayout();
            for(int i=0;i<columns*rows;i++)
            {
                // Index i maps to column i%columns and row i/columns, so with 3 columns, tile 7
                // sits at column 1, row 2. Outside demo mode this needs an entry in Slots for
                // every cell.
                Tile t=new Tile(this,i);t.Bind(Config.Cameras.FirstOrDefault(c=>c.Id==(DemoMode?"":Config.Slots[i])));tiles.Add(t);grid.Controls.Add(t,i%columns,i/columns);if(t.Camera!=null)startQueue.Enqueue(t);
            }
            wall.Controls.Add(grid);
            grid.ResumeLayout();
            RestoreFloatingViews();
            startTimer.Start();
        }
        void RebindTile(int index)
        {
            if(index<0||index>=tiles.Count)return;
            // ElementAtOrDefault returns null past the end of Slots, which leaves the tile with no
            // camera.
            Tile tile=tiles[index];string id=Config.Slots.ElementAtOrDefault(index);
            tile.Stop();tile.Bind(Config.Cameras.FirstOrDefault(c=>c.Id==id));
            // A rebound tile starts at once, without going through the start queue.
            if(!suspended&&tile.Visible)tile.Start();
        }
        public void Swap(int source,int target)
        {
            // Same, negative or out-of-range indices are ignored, so nothing is swapped or saved.
            if(source==target||source<0||target<0||source>=Config.Slots.Count||target>=Config.Slots.Count)return;if(videoFullscreen!=null)
                videoFullscreen.Close();
            // Floating tiles are docked back before their slots change, so no floating view is
            // left showing a slot that moved.
            if(source<tiles.Count)
                DockFloatingTile(tiles[source]);
            if(target<tiles.Count)
                DockFloatingTile(tiles[target]);
            string first=Config.Slots[target];Config.Slots[target]=Config.Slots[source];Config.Slots[source]=first;
            if(source<tiles.Count&&target<tiles.Count&&grid!=null)
            {
                // While a tile is zoomed the cells are not moved. Both tiles are rebound to their
                // new cameras in place instead.
                if(zoomed!=null)
                {
                    RebindTile(source);RebindTile(target);
                }
                else
                {
                    Tile a=tiles[source],b=tiles[target];
                    grid.SuspendLayout();
                    try
                    {
                        // Each tile moves to the other's cell. With 3 columns, swapping 1 and 5
                        // moves tile a to (2,1) and tile b to (1,0).
                        grid.SetCellPosition(a,new TableLayoutPanelCellPosition(target%grid.ColumnCount,target/grid.ColumnCount));
                        grid.SetCellPosition(b,new TableLayoutPanelCellPosition(source%grid.ColumnCount,source/grid.ColumnCount));
                        // The tiles list and each Index are updated with the cell positions so
                        // later slot indices refer to the right tile.
                        tiles[target]=a;tiles[source]=b;a.Index=target;b.Index=source;a.UpdateHeader();b.UpdateHeader();
                    }
                    finally
                    {
                        grid.ResumeLayout();
                    }
                }
            }
            else
            {
                // When a slot has no tile, RebindTile ignores that index and only the slot ids are
                // swapped.
                RebindTile(source);RebindTile(target);
            }
            Save();
        }public void Drop(int target,string data)
        {
            // Config is normalized before the target is used as a slot index.
            if(data==null||target<0||target>=tiles.Count)return;Config.Normalize();
            // Drag data is "camera:" followed by an Id, or "slot:" followed by an index. The
            // substrings cut off the 7- and 5-character prefixes.
            if(data.StartsWith("camera:"))
            {
                string id=data.Substring(7);Camera c=Config.Cameras.FirstOrDefault(x=>x.Id==id);if(c==null)return;
                // A camera already placed in another slot is swapped rather than duplicated. Swap
                // saves on its own, so the method returns at once.
                // A slot whose tile does not show the camera (the demo wall does not use saved
                // slots) is freed instead.
                int old=Config.Slots.FindIndex(slot=>slot==id);if(old>=0&&(old>=tiles.Count||tiles[old].Camera!=null)){Swap(old,target);return;}else{if(old>=0)Config.Slots[old]="";Config.Slots[target]=id;RebindTile(target);}
                Save();
            }else if(data.StartsWith("slot:")&&int.TryParse(data.Substring(5),out int source))Swap(source,target);
        }public void Clear(int i)
        {
            // Clearing an empty or out-of-range slot does nothing. Otherwise the old camera Id is
            // pushed for undo before the slot is emptied.
            if(i<0||i>=Config.Slots.Count||Config.Slots[i]=="")return;
            CameraUndo old=new CameraUndo();old.Slots.Add(new SlotBackup{Index=i,CameraId=Config.Slots[i]});PushUndo(old);
            Config.Slots[i]="";RebindTile(i);Save();
        }
    }
}
