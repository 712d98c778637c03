/*
 * Builds a dialog that steers a camera through a PtzConnection: a held joystick repeatedly sends
 * Pulse commands, the zoom buttons send single pulses, and presets stored on the camera are
 * listed, saved, recalled and deleted through Onvif calls. A shared busy flag lets only one pulse
 * loop or preset operation run at a time. closingPad and presetGeneration let closing, STOP or
 * loss of focus cut off work already in progress. Closing is held back until Stop has been sent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace CalsaLor {
 public sealed class PtzDialog:Form {
  /// <summary>
  /// allowClose lets the second Close call through once the deferred Stop has finished; closingPad
  /// is set once and never cleared.
  /// </summary>
  PtzConnection connection; Label status; PtzJoystick pad; bool busy,closingPad,allowClose;
  List<PtzPreset> presets=new List<PtzPreset>(); ComboBox presetList; Button presetSave,presetGoto,presetRemove,presetReload; bool presetsLoaded;
  /// <summary>
  /// Raised when each preset action starts and again by STOP, deactivation and closing. An action
  /// compares the value it captured with this one to tell whether it was interrupted.
  /// </summary>
  int presetGeneration;
  public PtzDialog(Camera camera,PtzConnection ptz,Action save=null) {connection=ptz;
   Theme.Form(this);Text="PTZ · "+camera.Name;ClientSize=new Size(430,530);StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
   var title=new Label{Text="Kamera ausrichten",Font=new Font("Segoe UI Semibold",16),Bounds=new Rectangle(24,18,380,34)};
   var help=new Label{Text="Joystick ziehen. Loslassen stoppt die Bewegung.",ForeColor=Theme.Muted,Bounds=new Rectangle(24,57,380,38)};
   pad=new PtzJoystick{Bounds=new Rectangle(89,95,250,250),Enabled=ptz.PanTilt};pad.DirectionChanged+=async()=>{
    if(!pad.Held){try{await Task.Run(()=>connection.Stop());}catch{}return;}
    // Only one loop drives the movement. Direction changes while it runs are picked up because
    // pad.X and pad.Y are read again on every pass, not by starting a second loop.
    if(busy||closingPad||(pad.X==0&&pad.Y==0))return;
    busy=true;status.Text="Steuerung …";
    try{
     // Each awaited Pulse paces the loop. Moving the stick back to the centre while still holding
     // it gives x=y=0 and ends the loop.
     while(pad.Held&&!closingPad){
      double px=pad.X,py=pad.Y; if(px==0&&py==0)break;
      await connection.Pulse(px,py,0);
     }
     if(!IsDisposed)status.Text="Gestoppt";
    }catch{if(!IsDisposed)status.Text="PTZ-Befehl wurde nicht bestätigt.";}
    finally{busy=false;}
   };
   // Zoom shares the busy flag, so a click while the joystick loop runs is ignored.
   var minus=Theme.Button("−",async(s,e)=>await ZoomStep(-1));minus.Bounds=new Rectangle(25,185,52,52);minus.AutoSize=false;minus.Enabled=ptz.Zoom;
   var plus=Theme.Button("+",async(s,e)=>await ZoomStep(1));plus.Bounds=new Rectangle(352,185,52,52);plus.AutoSize=false;plus.Enabled=ptz.Zoom;
   var stop=Theme.Button("STOP",async(s,e)=>{pad.Release();try{await Task.Run(()=>connection.Stop());}catch{} status.Text="Gestoppt";});
   stop.Bounds=new Rectangle(148,351,134,38);stop.AutoSize=false;stop.ForeColor=Color.White;stop.BackColor=Theme.Accent;
   Controls.Add(title);Controls.Add(help);Controls.Add(pad);Controls.Add(minus);Controls.Add(plus);Controls.Add(stop);
   // The stored sensitivity is clamped into the slider range, for example 15 becomes 10 and 0
   // becomes 1.
   var speedText=new Label{Bounds=new Rectangle(25,405,380,25)};var slider=new PkSlider{Bounds=new Rectangle(20,431,390,38),Minimum=1,Maximum=10,TickFrequency=1,Value=Math.Max(1,Math.Min(10,camera.PtzSensitivity)),BackColor=Theme.Bg,AccessibleName="Fein bis Schnell"};
   // Runs once right away so the connection gets the starting speed before any movement.
   Action update=()=>{ptz.Sensitivity=slider.Value;speedText.Text="Fein ↔ Schnell: "+slider.Value+" / 10";};update();
   slider.ValueChanged+=(s,e)=>{camera.PtzSensitivity=slider.Value;update();if(save!=null)save();};
   status=new Label{Text=ptz.V380Url==null?"Bereit":"V380Pro · beweglicher Kamerakopf",ForeColor=Theme.Muted,Bounds=new Rectangle(25,484,380,30)};
   Controls.Add(speedText);Controls.Add(slider);
   Controls.Add(status);InitPresetControls();Deactivate+=(s,e)=>pad.Release();
   // The first close attempt is cancelled so Stop can be awaited. Close is then called again with
   // allowClose set, and that call returns early and closes.
   FormClosing+=async(s,e)=>{if(allowClose)return;e.Cancel=true;closingPad=true;pad.Release();try{await Task.Run(()=>connection.Stop());}catch{}allowClose=true;Close();};
  }
  async Task ZoomStep(double direction) {
   if(busy||closingPad)return; busy=true;
   try{await connection.Pulse(0,0,direction);status.Text="Gestoppt";}catch{status.Text="PTZ-Befehl wurde nicht bestätigt.";}
   finally{busy=false;}
  }
  void InitPresetControls() {
   // Without preset support the preset fields stay null, which UpdatePresetButtons checks for.
   if(!connection.PresetsSupported){ClientSize=new Size(430,585);Controls.Add(new Label{Text="Diese Kamera bietet keine unterstützten gespeicherten PTZ-Positionen.",ForeColor=Theme.Muted,Bounds=new Rectangle(25,526,380,42)});return;}
   ClientSize=new Size(790,545);
   Controls.Add(new Panel{BackColor=Color.FromArgb(55,55,60),Bounds=new Rectangle(435,24,1,490)});
   var title=new Label{Text="Gespeicherte Positionen",Font=new Font("Segoe UI Semibold",14),Bounds=new Rectangle(460,24,305,60)};
   presetList=new PkComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Bounds=new Rectangle(460,92,300,30)};
   Controls.Add(title);Controls.Add(presetList);
   presetGoto=PresetButton("Anfahren",460,145,async()=>{var selected=presetList.SelectedItem as PtzPreset;if(selected==null)return;await PresetAction(async()=>{await Task.Run(()=>Onvif.GotoPreset(connection,selected.Token));return "Position angefordert: "+selected.Name;});});
   // Names are matched without regard to case, so "Tor" and "tor" count as the same preset and its
   // token is overwritten.
   presetSave=PresetButton("Position speichern",616,145,async()=>{if(busy||closingPad)return;var name=UiInput.Ask(this,"PTZ-Position speichern","Name für die aktuelle Kameraposition","");if(string.IsNullOrWhiteSpace(name))return;var existing=presets.FirstOrDefault(p=>string.Equals(p.Name,name,StringComparison.CurrentCultureIgnoreCase));
    // A new name is refused when the camera is full, for example eight presets with MaxPresets 8.
    // A MaxPresets of 0 skips this check.
    if(existing!=null&&UiMessage.Show(this,"Diese gespeicherte Position überschreiben?","PTZ-Position",MessageBoxButtons.YesNo)!=DialogResult.Yes)return; if(existing==null&&connection.MaxPresets>0&&presets.Count>=connection.MaxPresets){status.Text="Keine freien Positionsplätze auf der Kamera.";return;}
    // Movement is stopped and allowed 200 ms to settle before the position is stored. The list is
    // then reloaded with the returned token selected.
    await PresetAction(async()=>{pad.Release();await Task.Run(()=>connection.Stop());await Task.Delay(200);var token=await Task.Run(()=>Onvif.SetPreset(connection,name,existing==null?null:existing.Token));await LoadPresets(token);return "Position gespeichert: "+name;});});
   presetRemove=PresetButton("Position löschen",460,199,async()=>{var selected=presetList.SelectedItem as PtzPreset;if(selected==null)return;if(UiMessage.Show(this,"Diese Position auf der Kamera löschen?","PTZ-Position",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;await PresetAction(async()=>{await Task.Run(()=>Onvif.RemovePreset(connection,selected.Token));await LoadPresets();return "Position gelöscht.";});});
   presetReload=PresetButton("Aktualisieren",616,199,async()=>await PresetAction(async()=>{await LoadPresets();return "Positionen geladen.";}));
   Controls.Add(new Label{Text="Richte die Kamera zuerst mit dem Joystick aus und speichere dann die Position. Die Kamera verwaltet diese Plätze selbst. STOP unterbricht eine laufende Bewegung.",ForeColor=Theme.Muted,Bounds=new Rectangle(460,274,300,140)});
   presetList.SelectedIndexChanged+=(s,e)=>UpdatePresetButtons();
   // The STOP button is found by its text. Its click makes any running preset action count as
   // interrupted.
   foreach(var b in Controls.OfType<Button>().Where(b=>b.Text=="STOP")) b.Click+=(s,e)=>presetGeneration++;
   Deactivate+=(s,e)=>presetGeneration++;
   FormClosing+=(s,e)=>presetGeneration++;
   Shown+=async(s,e)=>await PresetAction(async()=>{await LoadPresets();return "Positionen geladen.";});
   UpdatePresetButtons();
  }
  /// <summary>
  /// The button adds itself to Controls and runs the given action on click.
  /// </summary>
  Button PresetButton(string text,int x,int y,Func<Task> action) {var b=Theme.Button(text,async(s,e)=>await action());b.AutoSize=false;b.Bounds=new Rectangle(x,y,144,42);b.FlatAppearance.MouseOverBackColor=Color.FromArgb(70,28,32);b.FlatAppearance.MouseDownBackColor=Color.FromArgb(100,28,32);b.Cursor=Cursors.Hand;Controls.Add(b);return b;}
  async Task LoadPresets(string selected=null) {
   presetsLoaded=false;
   var loaded=await Task.Run(()=>Onvif.GetPresets(connection));
   // If the window began closing during the fetch, the list is left as it was.
   if(closingPad||IsDisposed){return;}
   presets=loaded;
   presetList.Items.Clear();foreach(var p in presets)presetList.Items.Add(p);
   // When selected is null or no token matches, the first preset is chosen. An empty list leaves
   // nothing selected.
   presetList.SelectedItem=presets.FirstOrDefault(p=>p.Token==selected);
   if(presetList.SelectedIndex<0&&presetList.Items.Count>0)presetList.SelectedIndex=0;
   presetsLoaded=true;
  }
  void UpdatePresetButtons() {
   // Reload stays usable when a load has failed, so the user can retry.
   if(presetList==null)return; bool ready=presetsLoaded&&!busy&&!closingPad;bool selected=presetList.SelectedItem is PtzPreset;
   presetList.Enabled=ready;presetSave.Enabled=ready;presetGoto.Enabled=ready&&selected;presetRemove.Enabled=ready&&selected;presetReload.Enabled=!busy&&!closingPad;
  }
  async Task PresetAction(Func<Task<string>> operation) {
   // The joystick is released and disabled for the whole operation so it cannot start movement in
   // the middle.
   if(busy||closingPad)return;busy=true;int generation=++presetGeneration;pad.Release();pad.Enabled=false;UpdatePresetButtons();
   // The result text is shown only when no STOP, deactivation or close happened meanwhile.
   // Otherwise Stop is sent to halt any motion the command started.
   try{string result=await operation();if(!closingPad&&generation==presetGeneration){if(!IsDisposed)status.Text=result;}
    else{try{await Task.Run(()=>connection.Stop());}catch{} if(!IsDisposed)status.Text="Gestoppt";}}
   catch{if(!IsDisposed)status.Text="Positionsbefehl wurde nicht bestätigt.";}
   finally{busy=false;if(!IsDisposed&&!closingPad){pad.Enabled=connection.PanTilt;UpdatePresetButtons();}}
  }
 }
}
