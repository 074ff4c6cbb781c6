/*
 * Builds the launcher and installer window, which has painted artwork, live news, server status,
 * release notes and one main button. With installer mode on, the window shows folder and shortcut
 * controls, and a click installs. Otherwise the window checks for updates as soon as it is shown.
 * CheckAndUpdate takes the update lock, recovers any earlier run, plans the release and stages the
 * changed files. It then either applies them in this process or hands them to the helper and
 * closes. The busy, ready and closing flags are shared by the button handlers, the close handler
 * and the update paths, and they decide what a click or a close does next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Zennevo.Launcher {
    /// <summary>
    /// Scrolling panel that wraps a single label so long news or notes text word-wraps and scrolls
    /// vertically instead of stretching sideways.
    /// </summary>
    internal sealed class ReadingPanel : Panel {
        private readonly Label content = new Label { AutoSize = true, UseMnemonic = false, Padding = new Padding(0, 0, 4, 8) };
        public ReadingPanel() { AutoScroll = true; Controls.Add(content); }
        public override string Text { get { return content.Text; } set { content.Text = value; } }
        /// <summary>
        /// An auto-sized label with a zero maximum height grows downward but wraps at the maximum
        /// width. Subtracting 22 leaves room for the vertical scrollbar, and 50 is the floor for
        /// very narrow panels.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); content.MaximumSize = new Size(Math.Max(50, Width - 22), 0); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); if (content != null) content.Font = Font; }
        protected override void OnForeColorChanged(EventArgs e) { base.OnForeColorChanged(e); if (content != null) content.ForeColor = ForeColor; }
    }

    /// <summary>
    /// Flat button with the launcher's dark fill, bronze border and cream bold text, reused for
    /// every button in the window and its dialog.
    /// </summary>
    internal sealed class GoldButton : Button {
        public GoldButton() {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderColor = Color.FromArgb(137, 111, 65); BackColor = Color.FromArgb(32, 35, 35); ForeColor = Color.FromArgb(239, 224, 192);
            Font = new Font("Segoe UI", 10F, FontStyle.Bold); Cursor = Cursors.Hand;
        }
    }

    internal sealed class LauncherForm : Form {
        private const string Welcome = "Welcome to Zennevo.\n\nA shared fantasy world with the spirit of the old MUDs: real people, earned progress and adventures worth talking about.";
        /// <summary>
        /// setup selects installer mode and apply selects finish-staged-update mode. busy guards
        /// against overlapping runs, ready means the main button launches the game, and closing
        /// lets a close go through without prompting. percent drives the painted progress bar.
        /// </summary>
        private readonly bool setup; private readonly bool apply; private string root; private bool busy, ready, closing; private int percent;
        /// <summary>
        /// The single token source cancels every network read and staged download when the user
        /// stops a download or the form is disposed.
        /// </summary>
        private readonly CancellationTokenSource cancel = new CancellationTokenSource(); private readonly System.Net.Http.HttpClient http = UpdateEngine.Client();
        private readonly Image art; private readonly Label status = new Label(), version = new Label(), newsMeta = new Label();
        private readonly Label serverState = new Label(), serverDetail = new Label();
        private readonly Panel serverPanel = new Panel();
        private readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        private readonly ReadingPanel news = new ReadingPanel(), notes = new ReadingPanel();
        private readonly GoldButton action = new GoldButton(), retry = new GoldButton(), browse = new GoldButton();
        private readonly TextBox folder = new TextBox(); private readonly CheckBox desktop = new CheckBox(), menu = new CheckBox();
        /// <summary>
        /// Holds the update lock for the whole of CheckAndUpdate so both its finally block and
        /// Dispose can release it.
        /// </summary>
        private FileStream operationLock; private readonly System.Windows.Forms.Timer newsTimer = new System.Windows.Forms.Timer { Interval = 60000 };
        public LauncherForm(string installRoot, bool installer, bool applying) {
            root = installRoot; setup = installer; apply = applying;
            Text = setup ? "Install Zennevo" : "Zennevo · Echoes of the Veil"; ClientSize = new Size(1040, 730); MaximumSize = MinimumSize = new Size(1056, 769); MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi; BackColor = Color.FromArgb(13, 20, 23); ForeColor = Color.FromArgb(230, 226, 214); DoubleBuffered = true;
            // The resource bitmap is copied into a new Bitmap so the stream and source image can
            // be disposed at once. The copy stays valid for painting.
            using (Stream stream = typeof(LauncherForm).Assembly.GetManifestResourceStream("LauncherBackdrop.png")) using (Bitmap source = new Bitmap(stream)) art = new Bitmap(source);
            // A failed icon lookup only leaves the default icon, so the error is ignored.
            try { Icon = Icon.ExtractAssociatedIcon(Program.Exe); } catch { }
            LabelAt("FROM THE STEWARD", 40, 365, 470, 24, 10, Color.FromArgb(207, 173, 111), true);
            LabelAt(setup ? "YOUR ADVENTURE STARTS HERE" : "LATEST RELEASE", 552, 365, 440, 24, 10, Color.FromArgb(207, 173, 111), true);
            ConfigureText(news, 40, 412, 454, 157); news.Text = Welcome;
            ConfigureText(notes, 552, 412, 446, 157); notes.Text = setup ? "Install the launcher and the latest game files. Future updates download only the files that have changed.\n\nAn Zennevo account and an internet connection are required to play." : "Checking for the latest release…";
            Place(newsMeta, 40, 389, 460, 22); newsMeta.Font = new Font("Segoe UI", 8F); newsMeta.ForeColor = Color.FromArgb(142,166,173); newsMeta.Text = "NEWS FROM ZENNEVO";
            Place(version, 552, 389, 440, 22); version.Font = new Font("Segoe UI", 8F); version.ForeColor = Color.FromArgb(142,166,173); version.Text = setup ? "WINDOWS 10 / 11 · 64-BIT" : "RELEASE CHANNEL · LIVE";
            LinkButton("WEBSITE  ↗", 40, 306, 137, "https://zennevo.example"); LinkButton("MY ACCOUNT  ↗", 188, 306, 158, "https://play.zennevo.example/account"); LinkButton("PLAYER GUIDE  ↗", 357, 306, 168, "https://zennevo.example/guide.html");
            Place(serverPanel, 574, 280, 424, 62); serverPanel.BackColor = Color.FromArgb(17,31,34); serverPanel.BorderStyle = BorderStyle.FixedSingle; serverPanel.AccessibleName = "Live game server status";
            serverState.SetBounds(15, 7, 392, 27); serverState.Font = new Font("Segoe UI", 14F, FontStyle.Bold); serverState.ForeColor = Color.FromArgb(207,173,111); serverState.Text = "●  CHECKING SERVER";
            serverDetail.SetBounds(17, 36, 390, 22); serverDetail.Font = new Font("Segoe UI", 9F); serverDetail.ForeColor = Color.FromArgb(183,200,201); serverDetail.Text = "Connecting to the Zennevo realm…";
            serverPanel.Controls.AddRange(new Control[]{serverState, serverDetail});
            Place(status, 40, 638, 710, 42); status.Font = new Font("Segoe UI", 10F); status.Text = setup ? "Choose where to install Zennevo." : "Connecting to the release service…";
            Place(action, 790, 631, 208, 58); action.Text = setup ? "INSTALL ZENNEVO" : "CHECKING…"; action.BackColor = Color.FromArgb(200,166,103); action.ForeColor = Color.FromArgb(20,24,26); action.Font = new Font("Segoe UI",12F,FontStyle.Bold);
            action.Click += async delegate { await MainAction(); };
            // In installer mode there is nothing to re-check, so this button is hidden.
            Place(retry, 675, 695, 105, 24); retry.Text = "CHECK AGAIN"; retry.Font = new Font("Segoe UI",8F); retry.FlatAppearance.BorderSize=0; retry.Click += async delegate { await CheckAndUpdate(); }; retry.Visible=!setup;
            LabelAt("ZENNEVO.EXAMPLE", 40, 695, 220, 22, 8, Color.FromArgb(125,146,150), false);
            // Installer mode shortens the two reading panels to make room for the folder box, the
            // browse button and the shortcut checkboxes below them.
            if (setup) {
                news.Height = 125; notes.Height = 125;
                Place(folder, 40, 570, 648, 27); folder.Text=root; folder.BackColor=Color.FromArgb(25,35,38); folder.ForeColor=ForeColor; folder.BorderStyle=BorderStyle.FixedSingle; folder.Font=new Font("Segoe UI",9F);
                Place(browse,700,568,88,29); browse.Text="BROWSE"; browse.Font=new Font("Segoe UI",8F); browse.Click += delegate {
                    // The dialog starts at the folder currently typed and writes back only on OK.
                    // The path is resolved to a full path later, in CheckAndUpdate.
                    using (FolderBrowserDialog b=new FolderBrowserDialog{Description="Choose an Zennevo installation folder", SelectedPath=folder.Text}) if (b.ShowDialog(this)==DialogResult.OK) folder.Text=b.SelectedPath;
                };
                ConfigureCheck(desktop,"Desktop shortcut",40,604,180); ConfigureCheck(menu,"Start menu shortcut",235,604,210);
            } else {
                GoldButton shortcutOptions = new GoldButton();
                Place(shortcutOptions,791,695,207,24); shortcutOptions.Text="SHORTCUTS && OPTIONS"; shortcutOptions.Font=new Font("Segoe UI",8F); shortcutOptions.FlatAppearance.BorderSize=0;
                shortcutOptions.Click += delegate { ShortcutOptions(); };
            }
            // Both refreshes start without being awaited so they run alongside the update check.
            // The timers repeat them every 60 seconds for news and every 30 seconds for server
            // status.
            Shown += async delegate {
                _=RefreshNews();
                _=RefreshServerStatus();
                newsTimer.Tick += async delegate { await RefreshNews(); }; newsTimer.Start();
                statusTimer.Tick += async delegate { await RefreshServerStatus(); }; statusTimer.Start();
                // Finishing a staged update takes priority. A plain launch checks for updates, and
                // installer mode waits for the user to click install.
                if (apply) await ApplyWaiting(); else if (!setup) await CheckAndUpdate();
            };
            // First close while a download runs: asking and getting No keeps the window. Getting
            // Yes cancels the token but still keeps the window, and sets closing so the finally
            // block in CheckAndUpdate closes it once the work has stopped. Any later close passes
            // straight through.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                if (closing) return;
                if (busy && MessageBox.Show("Stop this download? Verified files will be reused next time.", "Zennevo", MessageBoxButtons.YesNo, MessageBoxIcon.Question)!=DialogResult.Yes) { e.Cancel=true; return; }
                if (busy) { cancel.Cancel(); e.Cancel=true; } closing=true;
            };
        }
        private void ConfigureCheck(CheckBox box,string text,int x,int y,int w) { Place(box,x,y,w,23); box.Text=text; box.Checked=true; box.Font=new Font("Segoe UI",9F); box.BackColor=BackColor; }
        /// <summary>
        /// Positions are in the 1040-wide design layout, and the Dpi auto-scale mode scales them
        /// with the form.
        /// </summary>
        private void Place(Control control,int x,int y,int w,int h) { control.SetBounds(x,y,w,h); Controls.Add(control); }
        private void LabelAt(string text,int x,int y,int w,int h,float size,Color color,bool bold=false) { Label label=new Label{Text=text,Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),ForeColor=color,BackColor=BackColor}; Place(label,x,y,w,h); }
        private void ConfigureText(ReadingPanel text,int x,int y,int w,int h) { Place(text,x,y,w,h); text.BackColor=BackColor; text.ForeColor=ForeColor; text.Font=new Font("Segoe UI",10F); text.TabStop=true; }
        private void LinkButton(string text,int x,int y,int width,string url) {
            // Opening a link that fails shows its message in the status line through Failure
            // instead of crashing the handler.
            GoldButton b=new GoldButton(); Place(b,x,y,width,31); b.Text=text; b.Font=new Font("Segoe UI",8F,FontStyle.Bold); b.Click+=delegate { try { Program.Link(url); } catch(Exception ex){ Failure(ex); } };
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // Scales the painting to the design width, so the fixed coordinates below line up with
            // the child controls at any DPI. For example, a 1300-pixel client gives a zoom of
            // 1.25.
            Graphics g=e.Graphics; float zoom=ClientSize.Width/1040F; g.ScaleTransform(zoom,zoom); g.SmoothingMode=SmoothingMode.AntiAlias;
            g.DrawImage(art, new Rectangle(0,0,1040,355));
            // Fades the artwork from almost transparent at the top to the solid window colour at
            // the bottom edge of the 355-pixel banner.
            using (LinearGradientBrush soft=new LinearGradientBrush(new Rectangle(0,0,1040,355),Color.FromArgb(10,10,18,22),Color.FromArgb(255,13,20,23),90)) g.FillRectangle(soft,0,0,1040,355);
            using (SolidBrush instrument=new SolidBrush(Color.FromArgb(120,7,14,18))) g.FillRectangle(instrument,535,0,505,290);
            using (SolidBrush gold=new SolidBrush(Color.FromArgb(234,207,150)), cream=new SolidBrush(Color.FromArgb(239,235,220)), text=new SolidBrush(Color.FromArgb(182,202,203))) using (Font wordmark=new Font("Palatino Linotype",42,FontStyle.Regular), tagline=new Font("Segoe UI",10), welcome=new Font("Palatino Linotype",22), detail=new Font("Segoe UI",11)) {
                g.DrawString("U L T I A R I S", wordmark, gold, 35, 45);
                g.DrawString("E C H O E S   O F   T H E   V E I L", tagline, cream, 44, 119);
                g.DrawString("The MUD you remember.\nA world you can see.", welcome, cream, new RectangleF(578,59,420,92));
                g.DrawString("From 2400-baud modems to a shared world\nwith a face. Six classes. Earned progression.\nYour next adventure, one turn at a time.", detail, text, new RectangleF(582,164,414,92));
                g.DrawString("A VISUAL MUD  /  A SHARED WORLD", tagline, gold, 43, 258);
            }
            using (Pen pen=new Pen(Color.FromArgb(89,79,56))) {
                g.DrawRectangle(pen,17,17,1005,695); g.DrawLine(pen,40,351,998,351); g.DrawLine(pen,523,372,523,554); g.DrawLine(pen,40,627,998,627);
            }
            using (SolidBrush rail=new SolidBrush(Color.FromArgb(41,52,55))) g.FillRectangle(rail,40,623,958,3);
            // The filled part of the 958-pixel rail is proportional to percent. At 50 it is 479
            // pixels wide, and at 0 only the empty rail is drawn.
            if (percent>0) using (SolidBrush gold=new SolidBrush(Color.FromArgb(193,163,103))) g.FillRectangle(gold,40,623,958*percent/100F,3);
        }
        /// <summary>
        /// The Progress object is created on the UI thread, so each report runs there even when it
        /// comes from Task.Run work. That makes it fine to touch the labels directly here.
        /// </summary>
        private IProgress<UpdateProgress> Reporter() { return new Progress<UpdateProgress>(delegate(UpdateProgress p) {
            if (IsDisposed) return;
            // The percentage is Done*100/Total, capped at 100. For example, 30 of 120 gives 25%,
            // and a zero Total shows no percent and clears the bar.
            status.Text=p.Message+(p.Total>0?" · "+Math.Min(100,p.Done*100/p.Total)+"%":""); percent=p.Total>0?(int)Math.Min(100,p.Done*100/p.Total):0; Invalidate();
        }); }
        private async Task RefreshNews() {
            try {
                string text=await UpdateEngine.ReadSmall(http,"https://play.zennevo.example/launcher-news",cancel.Token);
                Dictionary<string,object> values=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(text);
                string latest=values.ContainsKey("news")?values["news"] as string:null;
                // The news is ignored when the field is missing, is not a string, or is longer
                // than 1200 characters. Blank news restores the built-in welcome text.
                if (latest!=null && latest.Length<=1200) {
                    news.Text=string.IsNullOrWhiteSpace(latest)?Welcome:latest;
                    newsMeta.Text="LIVE NEWS · UPDATED "+DateTime.Now.ToString("h:mm tt");
                }
            } catch { if(!IsDisposed) newsMeta.Text="LIVE NEWS UNAVAILABLE · YOU CAN STILL UPDATE"; }
        }
        private async Task RefreshServerStatus() {
            try {
                string text=await UpdateEngine.ReadSmall(http,"https://play.zennevo.example/health",cancel.Token);
                Dictionary<string,object> values=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(text);
                // A response whose game field is not Zennevo counts as unreachable rather than
                // online.
                if(!values.ContainsKey("game")||!string.Equals(values["game"] as string,"Zennevo",StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Unexpected server response.");
                // -1 marks a missing player count. The count is then left out of the online line
                // and shown as 0 in the shutdown line.
                int online=values.ContainsKey("online")?Convert.ToInt32(values["online"]):-1;
                serverState.Text="●  SERVER ONLINE"; serverState.ForeColor=Color.FromArgb(126,214,175);
                serverDetail.Text=(online>=0?online+" player"+(online==1?"":"s")+" online · ":"")+"Checked "+DateTime.Now.ToString("h:mm tt");
                DateTimeOffset shutdownAt;
                // A parseable shutdownAt replaces the online display with a countdown. Minutes are
                // rounded up and clamped at zero, so 90 seconds ahead shows 2 minutes and a past
                // time shows 0.
                if(values.ContainsKey("shutdownAt") && DateTimeOffset.TryParse(values["shutdownAt"] as string,out shutdownAt)) {
                    serverState.Text="●  SHUTDOWN SCHEDULED"; serverState.ForeColor=Color.FromArgb(234,178,112);
                    serverDetail.Text="Server closes in "+Math.Max(0,(int)Math.Ceiling((shutdownAt-DateTimeOffset.UtcNow).TotalMinutes))+" minutes · "+Math.Max(0,online)+" online";
                }
            } catch { if(!IsDisposed){ serverState.Text="●  SERVER UNREACHABLE"; serverState.ForeColor=Color.FromArgb(234,178,112); serverDetail.Text="Connection unavailable · checking again automatically"; } }
        }
        /// <summary>
        /// Disables every input that could start a second run or change the install folder while an
        /// operation is in progress.
        /// </summary>
        private void SetBusy(bool value) { busy=value; action.Enabled=!value; retry.Enabled=!value; folder.Enabled=!value; browse.Enabled=!value; desktop.Enabled=!value; menu.Enabled=!value; }
        /// <summary>
        /// Clearing ready makes the next click of the main button run CheckAndUpdate again instead
        /// of launching. A cancellation gets its own message.
        /// </summary>
        private void Failure(Exception ex) { ready=false; status.Text=ex is OperationCanceledException ? "Download paused. Verified files are kept for next time." : ex.Message; action.Text=setup?"RETRY INSTALL":"TRY AGAIN"; percent=0; Invalidate(); }
        private async Task MainAction() {
            if (ready) {
                // Checks that the game is not already running before launching. In installer mode
                // the window starts the installed launcher and closes, otherwise it starts the
                // game and minimises itself.
                try { UpdateEngine gameEngine=new UpdateEngine(root,null); if(gameEngine.GameRunning()){status.Text="Zennevo is already running.";return;} if (setup) { Program.Start(Path.Combine(root,"Zennevo.exe"),""); Close(); } else { Program.Start(Path.Combine(root,"ProjectLegacy.Game.exe"),"--launcher-started"); WindowState=FormWindowState.Minimized; } } catch (Exception ex) { Failure(ex); }
                return;
            }
            await CheckAndUpdate();
        }
        private async Task CheckAndUpdate() {
            // The busy check stops the main button and the check-again button from starting a
            // second run at the same time.
            if (busy) return; SetBusy(true); ready=false; action.Text="UPDATING…"; IProgress<UpdateProgress> report=Reporter();
            try {
                // In installer mode the typed folder replaces root, so everything below works on
                // the path the user chose.
                if (setup) root=Path.GetFullPath(folder.Text.Trim());
                UpdateEngine engine=new UpdateEngine(root,null); operationLock=engine.Lock();
                if (engine.GameRunning()) throw new IOException("Close the game, then choose Check again.");
                // Recovery runs under the lock before planning, so the plan is based on the state
                // the earlier run left on disk.
                await Task.Run(delegate { engine.Recover(); });
                // The current Unix time in the query string makes each check request a distinct
                // URL.
                string envelope=await UpdateEngine.ReadSmall(http,"https://zennevo.example/downloads/update/release.json?check="+DateTimeOffset.UtcNow.ToUnixTimeSeconds(),cancel.Token);
                UpdatePlan plan=await Task.Run(delegate { return engine.Plan(envelope,report); });
                version.Text="LATEST RELEASE · "+plan.Release.Version; notes.Text=plan.Release.Notes;
                if (plan.Changed.Count>0 || plan.Removed.Count>0) {
                    DriveInfo drive=new DriveInfo(Path.GetPathRoot(root));
                    // The download must fit twice plus 64 MiB of headroom. For example, a 500 MiB
                    // download needs 1064 MiB free.
                    if (drive.AvailableFreeSpace < plan.DownloadBytes*2+64L*1024*1024) throw new IOException("There is not enough free space to download and safely install this release.");
                    await engine.Stage(plan,http,report,cancel.Token); cancel.Token.ThrowIfCancellationRequested();
                    // Outside installer mode, staged files are applied by the helper process after
                    // this window closes. Setting closing skips the stop-download prompt.
                    if (!setup) { Program.Helper(engine,"--apply"); closing=true; Close(); return; }
                }
                // The close box is hidden during Apply so a half-applied release cannot be left
                // behind through the window.
                cancel.Token.ThrowIfCancellationRequested(); ControlBox=false;
                await Task.Run(delegate { engine.Apply(plan,report,null); }); ControlBox=true;
                // The marker file records that the shortcut choice has been made, so a later
                // update does not ask again.
                if (setup) { Install.Shortcuts(root,desktop.Checked,menu.Checked); Install.Register(root,plan.Release.Version); File.WriteAllText(Path.Combine(root,".zennevo-shortcuts"),"configured"); }
                Ready(plan.Release.Version);
                // An existing install with no marker gets the shortcut dialog once, after its
                // first successful update.
                if(!setup && !File.Exists(Path.Combine(root,".zennevo-shortcuts"))) ShortcutOptions();
            } catch(Exception ex){ Failure(ex); } finally { ControlBox=true; if(operationLock!=null)operationLock.Dispose();operationLock=null; SetBusy(false); if(closing && !IsDisposed) Close(); }
        }
        /// <summary>
        /// Finishes an update whose files were already staged, then starts the launcher and closes
        /// this window.
        /// </summary>
        private async Task ApplyWaiting() {
            SetBusy(true); ControlBox=false; action.Text="INSTALLING…";
            try {
                UpdateEngine engine=new UpdateEngine(root,null); IProgress<UpdateProgress> report=Reporter();
                // The lock is held only while the staged files are applied, and the using block
                // releases it even when ApplyStaged throws.
                using (engine.Lock()) { if(engine.GameRunning()) throw new IOException("Close the game, then reopen Zennevo to finish the update."); await Task.Run(delegate{ engine.ApplyStaged(report); }); }
                Program.Start(Path.Combine(root,"Zennevo.exe"),""); closing=true; Close();
            } catch(Exception ex){ Failure(ex); } finally { ControlBox=true; SetBusy(false); }
        }
        /// <summary>
        /// Setting ready turns the next click of the main button into a launch, and percent 100
        /// paints a full bar.
        /// </summary>
        private void Ready(string release) { ready=true; percent=100; version.Text="INSTALLED "+release+" · UP TO DATE"; status.Text=setup?"Installation complete. Welcome to Zennevo.":"Your client is up to date. The world is waiting."; action.Text="PLAY ZENNEVO"; Invalidate(); }
        private void ShortcutOptions() {
            using (Form form=new Form{Text="Zennevo shortcuts", ClientSize=new Size(390,180), BackColor=BackColor, ForeColor=ForeColor, FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,StartPosition=FormStartPosition.CenterParent}) {
                Label text=new Label{Text="Keep Zennevo close at hand.",Left=22,Top=20,Width=350,Font=new Font("Segoe UI",12F)}; CheckBox dsk=new CheckBox{Text="Add a desktop shortcut",Checked=true,Left=24,Top=60,Width=340}; CheckBox str=new CheckBox{Text="Add to the Start menu",Checked=true,Left=24,Top=88,Width=340};
                GoldButton save=new GoldButton{Text="SAVE",Left=204,Top=130,Width=160,Height=32,DialogResult=DialogResult.OK}; GoldButton later=new GoldButton{Text="NOT NOW",Left=24,Top=130,Width=160,Height=32,DialogResult=DialogResult.Cancel};
                // The marker is written whatever button was chosen, so NOT NOW also stops the
                // dialog from coming back. Errors from writing shortcuts or the marker are shown
                // in a message box.
                form.Controls.AddRange(new Control[]{text,dsk,str,save,later}); form.AcceptButton=save; form.CancelButton=later; try { if(form.ShowDialog(this)==DialogResult.OK) Install.Shortcuts(root,dsk.Checked,str.Checked); File.WriteAllText(Path.Combine(root,".zennevo-shortcuts"),"configured"); } catch(Exception ex){ MessageBox.Show(ex.Message,"Zennevo shortcuts"); }
            }
        }
        /// <summary>
        /// The token is cancelled before the HTTP client is disposed, so pending reads and
        /// downloads end through cancellation.
        /// </summary>
        protected override void Dispose(bool disposing) { if(disposing){statusTimer.Dispose();newsTimer.Dispose();cancel.Cancel(); http.Dispose(); if(operationLock!=null)operationLock.Dispose();art.Dispose();cancel.Dispose();} base.Dispose(disposing); }
    }
}
