/*
 * Runs a borderless window that brings the game client up to date and then starts it. When the
 * window is first shown it starts a server-status lookup and an initial update pass. UpdateAsync
 * unpacks an embedded client where needed, may hand off to a launcher self-update, and then
 * fetches one manifest envelope, inspects it and applies changes on a worker thread. After a
 * successful pass the envelope is kept in verifiedEnvelope, and PlayClick launches from it. Both
 * operations share busy, requestId and the transfer cancellation source. Background progress
 * reaches the labels through Report, which drops updates from any operation that is no longer
 * current.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorsaVan {
/// <summary>Updater-only compact interface with explicit touch and pointer targets.</summary>
[SuppressMessage("Maintainability", "CA1506", Justification = "Explicit updater workflow wiring is clearer in this composition root than split trivial factories.")]
internal sealed class UpdaterForm : Form {
  readonly Label status = new(), detail = new(), percentage = new(), icon = new(), serverStatus = new();
  readonly LauncherProgress progress = new();
  readonly LauncherButton play = new("play", "Jugar"), options = new("gear", "Opciones"), pause = new("pause", "Pausar");
  readonly ContextMenuStrip menu = new();
  readonly ToolTip tips = new();
  readonly string key, root, installationRoot;
  readonly string[] baseline;
  internal UpdaterForm(string key, string[] baseline, string root, ITransport transport):this(key,baseline,InstallationLayout.Resolve(root),transport) {}
  internal UpdaterForm(string key,string[] baseline,InstallationLayout layout,ITransport transport) {
    // GameRoot and InstallationRoot can differ; UpdateAsync only unpacks the embedded client when
    // they differ.
    this.key=key;this.baseline=baseline;root=layout.GameRoot;installationRoot=layout.InstallationRoot;
    this.transport=transport;
    // Without the embedded image, OnPaintBackground fills with BackColor and never draws the glow.
    artwork=ReadImage("Pellaza.Launcher.png");
    Text="Metin2 Pellaza";ClientSize=new Size(730,442);Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);FormBorderStyle=FormBorderStyle.None;MaximizeBox=false;
    StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(23,26,27);ForeColor=Color.FromArgb(241,234,216);Font=new Font("Segoe UI",10F);
    DoubleBuffered=true;
    AutoScaleDimensions=new SizeF(96F,96F);
    AutoScaleMode=AutoScaleMode.Dpi;
    // Every bound below is in the 730×442 design space; FitToWorkingArea shrinks them later if the
    // screen is smaller.
    var header=new Panel{Bounds=new Rectangle(1,1,728,43),BackColor=Color.Transparent};
    var right=new Label();
    PlaceLabel(right,151,0,119,43,new Font("Segoe UI Semibold",8.5F),Color.FromArgb(206,192,165));
    right.Text="ACTUALIZADOR";
    PlaceLabel(serverStatus,344,0,251,43,new Font("Segoe UI Semibold",9F),Color.Wheat);serverStatus.TextAlign=ContentAlignment.MiddleRight;
    SetServerStatus("Consultando…",Color.Silver);
    var minimize=new LauncherButton("minimize","Minimizar"){Bounds=new Rectangle(650,6,30,30)};
    var close=new LauncherButton("close","Cerrar"){Bounds=new Rectangle(683,6,30,30)};
    minimize.Click+=(_,_)=>WindowState=FormWindowState.Minimized;close.Click+=(_,_)=>Close();
    tips.SetToolTip(minimize,"Minimizar");tips.SetToolTip(close,"Cerrar");
    options.Text="⚙";options.SetBounds(604,6,32,30);options.Font=new Font("Segoe UI Symbol",13F);
    tips.SetToolTip(options,"Opciones");
    // The menu opens from the button's bottom-right corner and extends leftwards, so it stays
    // inside the window's right edge.
    options.Click+=(_,_)=>menu.Show(options,new Point(options.Width,options.Height),ToolStripDropDownDirection.BelowLeft);
    header.Controls.AddRange(new Control[]{right,serverStatus,options,minimize,close});
    Control[] dragSurfaces={header,right,serverStatus};
    foreach(var surface in dragSurfaces){surface.MouseDown+=HeaderMouseDown;surface.MouseMove+=HeaderMouseMove;
      surface.MouseUp+=(sender,e)=>{dragging=false;((Control)sender).Capture=false;};
      // Losing capture some other way, such as through another window, also ends the drag, so a
      // later move cannot make the window jump.
      surface.MouseCaptureChanged+=(sender,e)=>{if(!((Control)sender).Capture)dragging=false;};}
    Label newTitle=new Label(),tagline=new Label(),note=new Label();
    PlaceLabel(newTitle,534,203,172,27,new Font("Segoe UI Semibold",8F),Color.FromArgb(212,183,131));
    newTitle.Text="NOVEDAD";
    PlaceLabel(tagline,510,228,199,33,new Font("Georgia",18F,FontStyle.Bold),ForeColor);
    tagline.Text="Don Olfato";
    PlaceLabel(note,512,266,192,56,new Font("Segoe UI",10F),Color.FromArgb(215,216,202));
    note.TextAlign=ContentAlignment.TopLeft;
    note.Text="Encuentra jefes y te envía las coordenadas por privado.";
    PlaceLabel(icon,20,357,22,31,new Font("Segoe UI Symbol",13F),Color.FromArgb(220,187,117));
    PlaceLabel(status,48,356,305,32,new Font("Segoe UI Semibold",13F),ForeColor);
    PlaceLabel(detail,21,400,489,30,new Font("Segoe UI",9F),Color.FromArgb(208,211,202));
    PlaceLabel(percentage,356,357,59,30,new Font("Segoe UI Semibold",10F),Color.FromArgb(232,198,136));
    percentage.TextAlign=ContentAlignment.MiddleRight;
    progress.SetBounds(21,390,488,7);
    pause.Text="Pausar";
    pause.Font=new Font("Segoe UI",9F);
    pause.SetBounds(431,356,78,27);
    // Pause only cancels the token; UpdateAsync or PlayClick catches the resulting
    // OperationCanceledException and turns it into the paused state. Disabling the button stops
    // repeated cancels.
    pause.Click+=(_,_)=>{if(transfer!=null&&canPause){pause.Enabled=false;transfer.Cancel();}};pause.Visible=false;
    play.Text="Jugar";
    play.SetBounds(548,367,161,48);
    play.Font=new Font("Segoe UI Semibold",14F);
    play.Enabled=false;
    play.Click+=PlayClick;
    menu.ShowImageMargin=false;
    menu.Renderer=new ToolStripProfessionalRenderer(new LauncherMenuColors());
    // Repair passes resume:true, so an install that is paused on disk is continued instead of
    // being left paused.
    async void updateNow(object? sender,EventArgs args){await UpdateAsync(resume:true);}
    AddOption("Reparar archivos",updateNow);
    errorDetails=new("Ver detalle del error"){ForeColor=ForeColor,Visible=false};
    errorDetails.Click+=(_,_)=>MessageBox.Show(this,lastError,"Detalle de Pellaza",MessageBoxButtons.OK,MessageBoxIcon.Information);
    menu.Items.Add(errorDetails);
    // Whether Config.exe exists is checked only once, when the form is built.
    if(File.Exists(Path.Combine(root,"Config.exe"))) {
      AddOption("Configuración",(_,_)=>{try{Engine().LaunchConfiguration();}catch(Exception error){ShowError(error);}});
    }
    Controls.AddRange(new Control[]{header,newTitle,tagline,note,icon,status,detail,percentage,progress,play,pause});
    async void indicateServerStatus(object? sender,EventArgs args) {
      LauncherServerStatus result=await LauncherServerStatus.ReadAsync(this.transport);
      // The lookup can finish after the form has closed, so the label is only touched while the
      // form is alive.
      if(!IsDisposed&&!Disposing)SetServerStatus(result.Text,result.Color);
    }
    Shown+=indicateServerStatus;
    // resume:false lets a download the player paused earlier stay paused at startup.
    Shown+=async(_,__)=>await UpdateAsync(false);
    // Closing during work is deferred: the token is cancelled and closeRequested is set, and the
    // finally block of the running operation calls Close again once busy is false. Closes that the
    // user did not start are not intercepted.
    FormClosing+=(_,e)=>{if(busy&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;closeRequested=true;pause.Enabled=false;transfer?.Cancel();}};
    SetStatus("Comprobando archivos","",0,"·");
  }
  void AddOption(string caption,EventHandler handler){var item=new ToolStripMenuItem(caption){ForeColor=ForeColor};item.Click+=handler;menu.Items.Add(item);}
  void PlaceLabel(Label label,int x,int y,int width,int height,Font font,Color color){label.SetBounds(x,y,width,height);label.Font=font;label.ForeColor=color;label.BackColor=Color.Transparent;label.TextAlign=ContentAlignment.MiddleLeft;label.AutoEllipsis=true;}
  /// <summary>
  /// The image is copied into a new Bitmap so that the resource stream and the decoded source can
  /// both be disposed before returning. Returns null if the resource is missing.
  /// </summary>
  internal static Image? ReadImage(string name) {
    using Stream? stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    if(stream==null)return null;
    using Image source=Image.FromStream(stream);
    return new Bitmap(source);
  }
  /// <summary>
  /// The bullet appears only in the visible text; screen readers get the plain status through
  /// AccessibleName.
  /// </summary>
  internal void SetServerStatus(string text,Color color){serverStatus.Text="●   "+text;serverStatus.AccessibleName=text;serverStatus.ForeColor=color;}
  readonly Image? artwork;readonly ITransport transport;CancellationTokenSource? transfer;bool dragging,busy,paused,closeRequested,canPause,repairNext;ToolStripMenuItem errorDetails;string lastError="";Point dragStart,windowStart;
  /// <summary>
  /// requestId grows with each operation or error; callbacks compare the id they captured with it
  /// so late results from an earlier operation are ignored.
  /// </summary>
  string? verifiedEnvelope,verifiedVersion;int requestId;
  /// <summary>
  /// Only a single left click in the normal window state starts a drag; double clicks and maximized
  /// or minimized states are ignored.
  /// </summary>
  void HeaderMouseDown(object? sender,MouseEventArgs e){if(e.Button!=MouseButtons.Left||e.Clicks!=1||WindowState!=FormWindowState.Normal)return;var surface=(Control)sender!;dragging=true;dragStart=surface.PointToScreen(e.Location);windowStart=Location;surface.Capture=true;}
  /// <summary>
  /// The window moves by the pointer's screen offset: with the drag started at (100,100) and the
  /// window at (200,200), the pointer at (130,90) puts the window at (230,190).
  /// </summary>
  void HeaderMouseMove(object? sender,MouseEventArgs e){if(!dragging||e.Button!=MouseButtons.Left)return;var current=((Control)sender!).PointToScreen(e.Location);Location=new Point(windowStart.X+current.X-dragStart.X,windowStart.Y+current.Y-dragStart.Y);}
  protected override void OnLoad(EventArgs e){base.OnLoad(e);FitToWorkingArea(Screen.FromControl(this).WorkingArea);}
  internal void FitToWorkingArea(Rectangle area){
    // For a 700×900 area and a 730×442 window, factor is min(692/730, 892/442), about 0.948; the
    // window is only ever shrunk, never enlarged.
    float factor=Math.Min((area.Width-8F)/Width,(area.Height-8F)/Height);
    if(factor>0&&factor<1){
      // DPI autoscaling is switched off first so the framework does not scale the manually resized
      // controls again.
      SuspendLayout();AutoScaleMode=AutoScaleMode.None;ScaleChildrenForScreen(this,factor);
      ClientSize=new Size((int)Math.Round(ClientSize.Width*factor),(int)Math.Round(ClientSize.Height*factor));
      ResumeLayout();
    }
    // Clamps the window inside the area; Max is applied last, so if the window is still larger
    // than the area its top-left edge stays visible.
    Location=new Point(Math.Max(area.Left,Math.Min(Left,area.Right-Width)),Math.Max(area.Top,Math.Min(Top,area.Bottom-Height)));
  }
  static void ScaleChildrenForScreen(Control parent,float factor){
    foreach(Control child in parent.Controls) {
      // Children are scaled first; their bounds are relative to this child, so scaling each level
      // by the same factor keeps nested layouts in proportion.
      ScaleChildrenForScreen(child,factor);
      Rectangle bounds=child.Bounds;
      Font font=child.Font;
      // A new Font replaces the old one instead of being mutated, because Font is immutable.
      child.Font=new Font(font.FontFamily,font.Size*factor,font.Style,font.Unit);
      child.SetBounds((int)Math.Round(bounds.X*factor),(int)Math.Round(bounds.Y*factor),
        (int)Math.Round(bounds.Width*factor),(int)Math.Round(bounds.Height*factor));
    }
  }
  protected override void OnSizeChanged(EventArgs e) {
    base.OnSizeChanged(e);
    // Tiny sizes are skipped so no degenerate rounded region is built.
    if(ClientSize.Width<20||ClientSize.Height<20)return;
    Region? old=Region;
    using GraphicsPath path=LauncherShape.Rounded(ClientRectangle,6F*ClientSize.Width/730F);
    Region=new Region(path);
    // The old region is disposed only after the new one is assigned, so the form never holds a
    // disposed region.
    old?.Dispose();
  }
  protected override void Dispose(bool disposing) {
    if(disposing) {
      tips.Dispose();
      menu.Dispose();
      artwork?.Dispose();
    }
    base.Dispose(disposing);
  }
  protected override void OnPaintBackground(PaintEventArgs e) {
    Graphics g=e.Graphics;
    if(ClientSize.Width<20||ClientSize.Height<20)return;
    g.InterpolationMode=InterpolationMode.HighQualityBicubic;
    if(artwork!=null)g.DrawImage(artwork,ClientRectangle);else g.Clear(BackColor);
    g.SmoothingMode=SmoothingMode.AntiAlias;
    // The glow appears only when the client is verified, no operation is running and artwork
    // exists; its ellipse is in design coordinates scaled by x and y.
    if(verifiedEnvelope!=null&&!busy&&artwork!=null) {
      float x=ClientSize.Width/730F,y=ClientSize.Height/442F;
      using GraphicsPath glow=new GraphicsPath();
      glow.AddEllipse(210*x,94*y,89*x,89*y);
      using PathGradientBrush brush=new PathGradientBrush(glow);
      brush.CenterColor=Color.FromArgb(38,255,205,124);
      brush.SurroundColors=new[]{Color.FromArgb(0,255,205,124)};
      g.FillPath(brush,glow);
    }
    // The rectangle is one pixel smaller so the outline pen draws inside the clipped window
    // region.
    using(GraphicsPath outline=LauncherShape.Rounded(new Rectangle(0,0,ClientSize.Width-1,ClientSize.Height-1),
      6F*ClientSize.Width/730F))
    using(Pen pen=new Pen(Color.FromArgb(108,96,76)))g.DrawPath(pen,outline);
  }
  /// <summary>
  /// A fresh engine is created for each use; no engine state survives between operations.
  /// </summary>
  UpdaterEngine Engine()=>new UpdaterEngine(root,key,baseline,transport);
  void SetBusy(bool value){busy=value;options.Enabled=play.Enabled=!value;if(!value){canPause=false;pause.Visible=false;}
    // Caption order: busy or verified shows Jugar; otherwise paused shows Continuar, a pending
    // integrity repair shows Reparar, and anything else shows Reintentar.
    play.Text=value||verifiedEnvelope!=null?"Jugar":(paused?"Continuar":(repairNext?"Reparar":"Reintentar"));
    play.AccessibleName=play.Text;
    Invalidate();}
  void SetStatus(string headline,string description,int percent,string symbol){
    // A negative percent leaves the percentage label empty.
    status.Text=headline;detail.Text=description;icon.Text=symbol;progress.Value=percent;percentage.Text=percent<0?"":percent.ToString(CultureInfo.CurrentCulture)+" %";
    tips.SetToolTip(detail,description);
  }
  /// <summary>
  /// Uses 1024-based units with one decimal: 1572864 bytes gives 1.5 MB, written with the current
  /// culture's decimal separator.
  /// </summary>
  static string Amount(double bytes){
    if(bytes>=1024*1024*1024)return(bytes/(1024*1024*1024)).ToString("0.0",CultureInfo.CurrentCulture)+" GB";
    if(bytes>=1024*1024)return(bytes/(1024*1024)).ToString("0.0",CultureInfo.CurrentCulture)+" MB";
    if(bytes>=1024)return(bytes/1024).ToString("0.0",CultureInfo.CurrentCulture)+" KB";return bytes.ToString("0",CultureInfo.CurrentCulture)+" B";
  }
  /// <summary>
  /// Examples: 3725 s gives "1 h 2 min restantes", 45.2 s rounds up to "46 s restantes", and
  /// anything under one second shows as 1 s.
  /// </summary>
  static string TimeLeft(TimeSpan? remaining){
    if(remaining==null)return"Calculando tiempo";
    var value=remaining.Value;
    if(value.TotalHours>=24)return"Más de 24 h";
    if(value.TotalHours>=1)return (int)value.TotalHours+" h "+value.Minutes+" min restantes";
    if(value.TotalMinutes>=1)return value.Minutes+" min "+value.Seconds+" s restantes";
    return Math.Max(1,Convert.ToInt32(Math.Ceiling(value.TotalSeconds)))+" s restantes";
  }
  void Report(UpdateProgress update,int current) {
    // BeginInvoke needs a window handle, so reports that arrive before the handle exists or after
    // disposal are dropped.
    if(IsDisposed||!IsHandleCreated)return;
    BeginInvoke(new Action(()=>{
      // These checks run on the UI thread and drop reports from an older operation, after the work
      // has finished, or while the form is closing.
      if(current!=requestId||!busy||closeRequested)return;
      // Pausing is offered only while a byte transfer is in progress and not yet complete.
      canPause=transfer!=null&&update.TotalBytes>0&&update.ReceivedBytes<update.TotalBytes;pause.Visible=canPause;pause.Enabled=canPause&&!transfer!.IsCancellationRequested;
      // A zero TotalBytes marks a step with no download, so only its message and percent are
      // shown.
      if(update.TotalBytes==0){SetStatus(update.Message,"",update.Percent,"·");return;}
      string speed=update.BytesPerSecond>0?Amount(update.BytesPerSecond)+"/s":"Midiendo velocidad";
      string time=update.ReceivedBytes==update.TotalBytes?"Descarga completa":TimeLeft(update.Remaining);
      SetStatus(update.Message,Amount(update.ReceivedBytes)+" de "+Amount(update.TotalBytes)+"   ·   "+speed+"   ·   "+time,update.Percent,"↓");
    }));
  }
  async void ShowError(Exception error,string stage="UPDATE") {
    // Sorts the exception into a report category; the checks further down run in order and the
    // first match chooses the hint.
    string category=error is TimeoutException?"TIMEOUT":error is WebException?"NETWORK":error is UnauthorizedAccessException?"ACCESS":
      error is InvalidDataException?"INTEGRITY":"FAILED";
    // Only the file name, without its directory, goes into the report.
    string? file=error.Data["PellazaFile"] as string;
    string? report=UpdaterEngine.ReportsAllowed(root,transport)?
      UpdaterReports.Record(stage+"_"+category,verifiedVersion,file==null?null:Path.GetFileName(file)):null;
    string headline=stage=="LAUNCH" ? "No se pudo abrir el juego" : "Actualización pendiente";
    string description="Vuelve a intentarlo. Puedes ver el detalle en Opciones.";
    // The low 16 bits of HResult are compared with fixed codes: two mean the disk is out of space
    // and one means the game still holds the files.
    int code=error.HResult&0xffff;
    if(category=="NETWORK"||category=="TIMEOUT") description="Comprueba tu conexión y pulsa Reintentar.";
    else if(error is IOException&&(code==39||code==112))
      description="Libera espacio en el disco del juego y pulsa Reintentar.";
    else if(category=="ACCESS") description="Comprueba que puedas guardar archivos en la carpeta del juego.";
    else if(error.Message.StartsWith("Cierra Metin2",StringComparison.Ordinal)||code==32)
      description="Cierra Metin2 Pellaza y pulsa Reintentar.";
    else if(error.Message.StartsWith("Selecciona el cliente completo",StringComparison.Ordinal))
      description="Abre el actualizador desde la carpeta del juego completo.";
    else if(category=="INTEGRITY") {description="Un archivo no pasó la comprobación. Pulsa Reparar.";repairNext=true;}
    // Bumping the id discards any progress still queued from the failed operation.
    int current=++requestId;
    SetStatus(headline,description,-1,"!");
    lastError=error.Message;errorDetails.Visible=true;
    if(report!=null) {
      try {
        string? recorded=await UpdaterReports.FlushAsync(root,report);
        // The report id is added to the detail text only if no newer operation has started and the
        // form still exists; flush failures are ignored.
        if(recorded!=null&&current==requestId&&!IsDisposed&&!Disposing)
          lastError=error.Message+Environment.NewLine+"Reporte "+recorded+" enviado.";
      } catch(Exception) {}
    }
  }
  async Task UpdateAsync(bool resume) {
    // Re-entry guard, so a second click or a menu action during an update does nothing.
    if(busy)return;
    // Clears the previous verification and the pause and repair flags before the new pass starts.
    verifiedEnvelope=null;paused=false;repairNext=false;errorDetails.Visible=false;SetBusy(true);int current=++requestId;string? envelope=null;
    transfer=new CancellationTokenSource();CancellationToken token=transfer.Token;
    try{
      SetStatus("Comprobando archivos","",-1,"·");
      var selfUpdater=new SelfUpdater(installationRoot,key,Program.BuildVersion(),transport);
      var engine=Engine();if(!string.Equals(root,installationRoot,StringComparison.OrdinalIgnoreCase))
        await Task.Run(()=>engine.MaterializeEmbeddedClient(Assembly.GetExecutingAssembly().GetManifestResourceStream));
      token.ThrowIfCancellationRequested();
      // If the self-updater takes over, the form closes; closeRequested makes the finally block
      // call Close. Handoff errors are only reported when the engine allows reports.
      if(await Task.Run(()=>selfUpdater.TryHandoff(error=>{if(engine.CanSendReports){UpdaterReports.Record("LAUNCHER_UPDATE_ERROR",verifiedVersion);UpdaterReports.ScheduleFlush(engine.Root);}},token))){
        closeRequested=true;
        return;
      }
      // Runs on a worker thread; a null result means an unresumed paused download was found and
      // nothing was applied.
      envelope=await Task.Run(()=>{
        engine.Recover();
        // Fetch once and inspect the exact envelope, so the remote version cannot
        // change assets or vice versa between the two steps.
        string value=engine.FetchManifest(token);UpdatePlan plan=engine.Inspect(value,token);verifiedVersion=plan.Version;
        // Reporting is prepared only once the inspected plan permits it and an endpoint is
        // available.
        if(engine.CanPrepareReporting(plan)&&UpdaterReports.PrepareEndpoint(engine.Root))UpdaterReports.ScheduleFlush(engine.Root);
        if(plan.Changes.Count>0) {
          // A paused install stays paused until the player explicitly presses Continuar.
          if(!resume&&engine.IsDownloadPaused())return null;
          if(resume)engine.ResumeDownloads();
          engine.Apply(plan,update=>Report(update,current),token);
        }
        return value;
      });
      if(envelope==null){paused=true;SetStatus("Descarga en pausa","Continúa cuando quieras.",-1,"Ⅱ");}
      else{verifiedEnvelope=envelope;SetStatus("Listo para jugar","Tu cliente está al día.",100,"✓");}
    } catch(OperationCanceledException) {
      // The progress bar keeps its last value so the player can see how far the download got.
      paused=true;SetStatus("Descarga en pausa","Tu progreso está guardado.",progress.Value,"Ⅱ");
    } catch(Exception error){if(!closeRequested)ShowError(error);
    } finally { canPause=false;transfer.Dispose();transfer=null;SetBusy(false);if(closeRequested)Close();}
  }
  async void PlayClick(object? sender,EventArgs args) {
    if(busy)return;
    // With no verified client, Play runs an update instead; it resumes when paused or when a
    // repair is pending.
    if(verifiedEnvelope==null){await UpdateAsync(resume:paused||repairNext);return;}
    SetBusy(true);
    transfer=new CancellationTokenSource();CancellationToken token=transfer.Token;
    try{
      SetStatus("Abriendo Metin2 Pellaza","",100,"·");
      // The envelope and id are captured so the worker uses this launch's values even if the
      // fields change.
      string envelope=verifiedEnvelope;int current=++requestId;
      // Launching can download repairs first; their progress and a pause or close use the same
      // Report path and token.
      await Task.Run(()=>Engine().LaunchWithRepair(envelope,value=>Report(value,current),token));
      closeRequested=true;
    } catch(OperationCanceledException){
      // Any cancelled or failed launch drops the verification, so the next Play checks the files
      // again.
      verifiedEnvelope=null;
      if(!closeRequested){paused=true;SetStatus("Descarga en pausa","Tu progreso está guardado.",progress.Value,"Ⅱ");}
    } catch(Exception error){verifiedEnvelope=null;if(!closeRequested)ShowError(error,"LAUNCH");
    } finally { transfer.Dispose();transfer=null;SetBusy(false);if(closeRequested)Close();}
  }
}
}
