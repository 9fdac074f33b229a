/*
 * Runs a single-window launcher whose two action buttons change meaning with state. When Ready is
 * true they play or verify; otherwise they open a disc-image or folder picker that leads into
 * RunSetup. Setup and verification run on the thread pool with a shared CancellationTokenSource
 * whose presence marks the window busy: during that time the second button cancels, Play and
 * RunSetup refuse to start, and closing is deferred until the work ends. An InvalidDataException
 * from verifying or playing sets repair, which makes Ready false so the idle screen offers a
 * rebuild.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class Launcher : Form {
  [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
  static readonly Color Gold = Color.FromArgb(236,203,156), Soft = Color.FromArgb(221,213,202), Crimson = Color.FromArgb(145,27,24);
  readonly Image artwork;
  readonly Button main, second, notes, profile;
  readonly Label heading, detail;
  readonly Panel rail, filled;
  /// <summary>
  /// Non-null exactly while a RunSetup task is in flight; it doubles as the busy flag checked by
  /// Play, RunSetup and FormClosing.
  /// </summary>
  CancellationTokenSource cancel;
  /// <summary>
  /// closeAfter remembers a close attempted during setup so RunSetup can finish the close itself
  /// once the task ends.
  /// </summary>
  bool playing, repair, closeAfter;
  readonly float zoom;

  internal Launcher() {
    // Picks the smallest of the DPI scale and the scales that fit 960x530 into the work area. For
    // example, at 144 DPI on a 1920x1040 work area the candidates are 1.5, 1.86 and 1.98, so zoom
    // is 1.5.
    using (var dpi = CreateGraphics()) zoom = Math.Min(dpi.DpiX / 96f, Math.Min((Screen.FromControl(this).WorkingArea.Height - 55)/530f, (Screen.FromControl(this).WorkingArea.Width - 16)/960f));
    // All bounds and font sizes are already multiplied by zoom through S, so WinForms must not
    // scale them a second time.
    AutoScaleMode = AutoScaleMode.None;
    Text = "Hunter: The Reckoning Rebirth  |  Portable RC3";
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    StartPosition = FormStartPosition.CenterScreen;
    FormBorderStyle = FormBorderStyle.FixedSingle;
    MaximizeBox = false; BackColor = Color.FromArgb(14,13,12); DoubleBuffered = true;
    ClientSize = new Size(S(960), S(530));
    // The image is copied into a new Bitmap because an image from Image.FromStream needs its
    // stream to stay open, and here the stream is disposed at once.
    using (var stream = Installer.Resource("hero.png"))
    using (var image = Image.FromStream(stream))
      this.artwork = new Bitmap(image);

    heading = Caption(120,252,720,35,22,Gold,true); detail = Caption(100,291,760,28,15,Soft,false);
    main = ActionButton(243,346,231,49,true); second = ActionButton(486,346,231,49,false);
    main.Click += delegate { if (Ready()) Play(); else Choose(false); };
    second.Click += delegate {
      // Cancelling only signals the token. The button is disabled so repeated clicks do nothing
      // until RunSetup's finally restores the idle state.
      if (cancel != null) { cancel.Cancel(); second.Enabled=false; detail.Text="Finishing the current file…"; }
      else if (Ready()) RunSetup(null); else Choose(true); };

    rail = new Panel{Bounds=Box(248,327,464,4),BackColor=Color.FromArgb(63,53,46),Visible=false};
    filled = new Panel{Dock=DockStyle.Left,BackColor=Gold,Width=0}; rail.Controls.Add(filled); Controls.Add(rail);
    var signature = Caption(33,480,335,37,13,Color.FromArgb(197,172,143),true); signature.TextAlign=ContentAlignment.MiddleLeft; signature.Text="NIGHTWARDEN42    /    PORTABLE RC3";
    notes = FooterButton(578,171,"Upgrades & controls"); profile = FooterButton(761,166,"Open player folder");
    notes.Click += delegate { Open(Path.Combine(Installer.Root,"Rebirth-Guide.txt")); };
    profile.Click += delegate { try { Installer.CheckWritable(Installer.Player); Open(Installer.Player); } catch(Exception ex) { ShowError(ex); } };
    // Closing is refused while work runs. After cancelling, RunSetup's finally calls Close again
    // once cancel is null, so that second close goes through.
    FormClosing += delegate(object sender, FormClosingEventArgs e){ if(cancel!=null){ e.Cancel=true; closeAfter=true; cancel.Cancel(); } };
    SetIdle(); AcceptButton = main;
  }
  /// <summary>
  /// Maps design coordinates at 960x530 to pixels; at zoom 1.5, S(231) gives 347.
  /// </summary>
  int S(int x){return (int)Math.Round(x*zoom);} Rectangle Box(int x,int y,int w,int h){return new Rectangle(S(x),S(y),S(w),S(h));}
  Label Caption(int x,int y,int w,int h,int size,Color color,bool bold){var l=new Label{Bounds=Box(x,y,w,h),TextAlign=ContentAlignment.MiddleCenter,BackColor=Color.Transparent,Font=new Font("Segoe UI",size*zoom,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel),ForeColor=color,UseMnemonic=false};Controls.Add(l);return l;}
  Button ActionButton(int x,int y,int w,int h,bool primary){var b=new Button{Bounds=Box(x,y,w,h),BackColor=primary?Crimson:Color.FromArgb(30,27,24),ForeColor=Color.FromArgb(255,245,226),FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,Font=new Font("Segoe UI",16f*zoom,FontStyle.Bold,GraphicsUnit.Pixel),UseMnemonic=false};b.FlatAppearance.BorderColor=primary?Color.FromArgb(218,81,56):Color.FromArgb(147,115,83);b.FlatAppearance.MouseOverBackColor=primary?Color.FromArgb(176,38,29):Color.FromArgb(58,45,36);Controls.Add(b);return b;}
  Button FooterButton(int x,int w,string label){var b=ActionButton(x,479,w,38,false);b.Text=label;b.BackColor=BackColor;b.ForeColor=Soft;b.FlatAppearance.BorderSize=0;b.Font=new Font("Segoe UI",14f*zoom,FontStyle.Regular,GraphicsUnit.Pixel);return b;}
  protected override void OnPaintBackground(PaintEventArgs e){
    base.OnPaintBackground(e); if(this.artwork==null) return;
    Graphics g=e.Graphics; g.InterpolationMode=InterpolationMode.HighQualityBicubic;
    g.DrawImage(this.artwork,Box(0,0,960,480));
    // The fill rectangle sits one design pixel inside the brush rectangle, and TileFlipY mirrors
    // the gradient at its edges instead of restarting it, so rounding cannot leave a stripe of the
    // wrong colour.
    using(var fade=new LinearGradientBrush(Box(0,232,960,238),Color.FromArgb(0,14,13,12),BackColor,90))
    { fade.WrapMode=WrapMode.TileFlipY; g.FillRectangle(fade,Box(0,233,960,236)); }
    using(var band=new SolidBrush(BackColor)) g.FillRectangle(band,Box(0,468,960,63));
    using(var line=new Pen(Color.FromArgb(84,60,43))) g.DrawLine(line,0,S(468),S(960),S(468));
  }
  protected override void Dispose(bool disposing){if(disposing && this.artwork!=null)this.artwork.Dispose();base.Dispose(disposing);} 
  bool Ready(){return !repair && Installer.Current()!=null;}

  void SetIdle(){
    bool ready=Ready();rail.Visible=false;main.Visible=true;main.Enabled=true;second.Visible=true;second.Enabled=true;
    main.Text=ready?"Play Rebirth":"Choose disc image"; second.Text=ready?"Verify files":"Choose game folder";
    heading.Text=ready?"Ready to play":repair?"Repair game files":"Build your portable copy";
    detail.Text=ready?"1–4 players   •   Local co-op   •   PC Settings in Options":"US Xbox ISO or folder   •   C++ Build Tools required";
  }

  async void RunSetup(string path){
    if(cancel!=null || playing)return; cancel=new CancellationTokenSource(); var stop=cancel.Token;filled.Width=0;rail.Visible=true;main.Enabled=false;main.Text=path==null?"Verifying…":"Building…";second.Text="Cancel";
    // Updates are posted with BeginInvoke and may arrive after the task has ended, so they are
    // dropped once cancel is cleared or cancellation is requested. With a 696-pixel rail, n=40
    // gives a filled width of 278.
    heading.Text=path==null?"Verifying installation":"Preparing Rebirth";detail.Text="Checking files…";Action<int,string> progress=delegate(int n,string label){BeginInvoke(new Action(delegate{if(cancel==null||stop.IsCancellationRequested)return;detail.Text=label+"   •   "+n+"%";filled.Width=rail.Width*n/100;}));};
    string result=null;
    // A null path means verify the existing copy. repair is cleared only when the operation
    // succeeds.
    try{if(path==null)await Task.Run(()=>Installer.Verify(true,progress,stop)); else await Task.Run(()=>Installer.Import(path,progress,stop));repair=false;result=path==null?"Verification complete. All game and launcher files match RC3.":"Ready. Keep the entire folder together when moving Rebirth.";}
    catch(OperationCanceledException){result="Cancelled. Your existing files are safe.";}
    catch(Exception ex){if(path==null&&ex is InvalidDataException)repair=true;ShowError(ex);result=null;}
    finally{cancel.Dispose();cancel=null;SetIdle();if(result!=null)detail.Text=result;if(closeAfter)Close();}
  }

  /// <summary>
  /// Play runs the game off the UI thread. If it is still running after 1200 ms the window hides,
  /// so a game that fails fast reports its error without the launcher flickering.
  /// </summary>
  async void Play(){
    if(playing || cancel!=null)return;playing=true;main.Enabled=false;second.Enabled=false;heading.Text="Starting Rebirth";detail.Text="Checking game files and loading your portable profile…";
    // A nonzero exit code is turned into an exception so it reaches the same error path as launch
    // failures.
    try{Task<int> game=Task.Run(()=>Installer.Play());if(!ReferenceEquals(await Task.WhenAny(game,Task.Delay(1200)),game))Hide();int code=await game;if(code!=0)throw new InvalidOperationException("Game exited with code "+code+". Check the logs in your player folder and verify files.");}
    catch(Exception ex){if(!IsDisposed){if(ex is InvalidDataException)repair=true;Show();ShowError(ex);}}
    finally{playing=false;if(!IsDisposed){Show();SetIdle();Activate();}}
  }
  /// <summary>
  /// Shell execution lets the guide text file and the player folder open in their default handlers.
  /// Mono's shell execution fails for anything that is not a program, so on Unix xdg-open runs them.
  /// </summary>
  void Open(string path){try{Process.Start(Environment.OSVersion.Platform==PlatformID.Unix?new ProcessStartInfo("xdg-open","\""+path+"\""):new ProcessStartInfo(path){UseShellExecute=true});}catch(Exception ex){ShowError(ex);}}
  void ShowError(Exception ex){MessageBox.Show(this,ex.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);} 
  void Choose(bool folder){
    string path;
    if(folder)
    { using(var dialog=new FolderBrowserDialog{Description="Select the US Xbox folder containing default.xbe and Media.",ShowNewFolderButton=false}) { if(dialog.ShowDialog(this)!=DialogResult.OK)return; path=dialog.SelectedPath; } }
    else
    { using(var dialog=new OpenFileDialog{Title="Select your Hunter: The Reckoning disc image",Filter="Xbox disc images (*.iso, *.xiso)|*.iso;*.xiso",CheckFileExists=true}) { if(dialog.ShowDialog(this)!=DialogResult.OK)return; path=dialog.FileName; } }
    RunSetup(path);
  }

  [STAThread] static int Main(){
    SetProcessDPIAware();Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    // A session-local named mutex allows one launcher per logon session. The using block keeps it
    // held until Application.Run returns.
    bool first;using(new Mutex(true,"Local\\HunterRebirthRC3Setup",out first)){if(!first){MessageBox.Show("The Rebirth launcher is already running.","Hunter Rebirth");return 1;}
    // The exit code is 0 after a normal run, and 1 when another instance is already running or an
    // exception escapes.
    try{Application.Run(new Launcher());return 0;}catch(Exception ex){MessageBox.Show(ex.Message,"Hunter Rebirth");return 1;}}
  }
}
