/*
 * Hosts two borderless, always-on-top overlay windows that draw their content as HTML in an
 * embedded WebView2. One is a live combat log with running damage and healing rates, and the other
 * is a feed of translated chat messages. Each form loads its page once the WebView2 core is ready.
 * It then pushes JSON web messages to the page: batches of "events" or "messages", a "state"
 * update, or a "reset". The page posts "drag" back so the form can start a native window move.
 * While paused, batches are held in a list and flushed in order on resume; while click-through is
 * on, the window passes the mouse through and hides its resize grip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.ComponentModel;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

/// <summary>
/// Sets process-wide WinForms defaults. SetCompatibleTextRenderingDefault throws once any window
/// has been created, so Initialize has to run before the first form is constructed.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Where Application has no SetHighDpiMode of its own, this binds to the shim extension and
        // has no effect.
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}

namespace STOKeybindManager
{
    /// <summary>
    /// One combat-log entry as posted to the battlelog page. System.Text.Json serializes every
    /// public property with a getter, so the computed Critical and Heal reach the page too, under
    /// their C# names.
    /// </summary>
    public sealed class BattlelogEvent
    {
        public double Amount { get; set; }
        public double Total { get; set; }
        public string Time { get; set; } = "";
        public string Source { get; set; } = "";
        public string Target { get; set; } = "";
        public string Ability { get; set; } = "";
        public string Type { get; set; } = "";
        public string Flags { get; set; } = "";
        /// <summary>
        /// Case-insensitive substring test, so a Flags value that contains "critical" anywhere
        /// among other words still counts as a critical hit.
        /// </summary>
        public bool Critical => Flags.Contains("Critical", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Healing is a HitPoints type with a negative Amount. For example, Type "HitPoints" with
        /// Amount -500 gives Heal true, and the page then shows "+500" and adds 500 to its healing
        /// total.
        /// </summary>
        public bool Heal => Type.Contains("HitPoints", StringComparison.OrdinalIgnoreCase) && Amount < 0;
    }

    /// <summary>
    /// Top-most combat overlay. The form owns window behaviour (drag, grip resize, click-through,
    /// pause buffering), and the WebView2 page owns rendering and all running totals.
    /// </summary>
    public sealed class BattlelogOverlayForm : Form
    {
        readonly WebView2 webView = new() { Dock = DockStyle.Fill };
        /// <summary>
        /// Optional environment passed in by the caller; when it is null, Load lets WebView2 create
        /// its default one.
        /// </summary>
        readonly CoreWebView2Environment? environment;
        /// <summary>
        /// Set only after the Load handler finished initialising without an exception.
        /// </summary>
        bool coreReady;
        bool clickThrough;
        bool paused;
        /// <summary>
        /// Events kept while paused, in arrival order. ResetSession clears them, and resuming
        /// through SetPaused(false) flushes them.
        /// </summary>
        readonly List<BattlelogEvent> pending = new();

        public bool Paused => paused;
        /// <summary>
        /// Both checks are needed: coreReady stays false after a failed init, and CoreWebView2 is
        /// null until EnsureCoreWebView2Async has completed.
        /// </summary>
        public bool IsCoreReady => coreReady && webView.CoreWebView2 != null;
        /// <summary>
        /// Raised once by the Load handler after the page navigation has started; it is not raised
        /// if initialisation throws.
        /// </summary>
        public event Action? CoreReady;
        public bool ClickThrough => clickThrough;
        /// <summary>
        /// The setter clamps its input, so 0.1 becomes 0.25 and 1.4 becomes 1.0; the overlay can
        /// never be set fully transparent.
        /// </summary>
        public double OverlayOpacity { get => Opacity; set => Opacity = Math.Clamp(value, 0.25, 1.0); }
        /// <summary>
        /// Zooms the page by the smaller of the width and height ratios against the 430x360 base,
        /// so nothing is cut off. An 860x540 client gives ratios 2.0 and 1.5, so the zoom is 1.5.
        /// The 300x220 minimum gives about 0.70 and 0.61, so the zoom is 0.61. A 1720x1440 client
        /// reaches the 3.0 cap.
        /// </summary>
        void UpdateWebViewScale()
        {
            // Resize can fire before initialisation finishes; the Load handler calls this again
            // once the core exists.
            if (webView.CoreWebView2 is null) return;
            // Basis ist 430x360; bei größerem Overlay skaliert der gesamte Inhalt.
            double sx = Math.Max(.5, ClientSize.Width / 430.0);
            double sy = Math.Max(.5, ClientSize.Height / 360.0);
            webView.ZoomFactor = Math.Clamp(Math.Min(sx, sy), .5, 3.0);
        }
        /// <summary>
        /// Custom 18x18 resize handle drawn above the WebView2 in the bottom-right corner.
        /// </summary>
        readonly Panel resizeGrip;
        bool resizing;
        /// <summary>
        /// Screen-space cursor position and window size at mouse-down. Each move is measured from
        /// these, not from the previous move.
        /// </summary>
        Point resizeStartScreen;
        Size resizeStartSize;

        /// <summary>
        /// Win32 calls used for native window moves and for editing the extended window style.
        /// </summary>
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", SetLastError = true)] static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", SetLastError = true)] static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat the press as a click on a
        /// title bar and run its own move loop.
        /// </summary>
        const int WM_NCLBUTTONDOWN = 0xA1;
        const int HTCAPTION = 0x2;

        /// <summary>
        /// Builds the window and the grip synchronously; WebView2 initialisation is deferred to the
        /// async Load handler.
        /// </summary>
        public BattlelogOverlayForm(CoreWebView2Environment? sharedEnvironment = null)
        {
            environment = sharedEnvironment;
            Text = "STO Live Battlelog";
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = true;
            ShowIcon = false;
            StartPosition = FormStartPosition.Manual;
            // Matches the 430x360 base used by UpdateWebViewScale, so the default size shows the
            // page at zoom 1.0.
            Size = new Size(430, 360);
            MinimumSize = new Size(300, 220);
            BackColor = Color.FromArgb(7, 9, 16);
            // WebView2 füllt das Fenster vollständig aus.
            Padding = Padding.Empty;
            Controls.Add(webView);
            resizeGrip = new Panel { Size = new Size(18,18), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, BackColor = Color.Transparent, Cursor = Cursors.SizeNWSE };
            // Placed against the current client size; the Bottom|Right anchor then keeps it in the
            // corner as the form resizes.
            resizeGrip.Location = new Point(ClientSize.Width-resizeGrip.Width, ClientSize.Height-resizeGrip.Height);
            resizeGrip.Paint += (_,e)=>{using var pen=new Pen(Color.FromArgb(150,190,120,235),1.5f);
                // Draws three diagonal strokes at offsets 4, 8 and 12 from the corner; i reaching
                // 16 ends the loop.
                for(int i=4;i<=14;i+=4)e.Graphics.DrawLine(pen,resizeGrip.Width-i,resizeGrip.Height-2,resizeGrip.Width-2,resizeGrip.Height-i);};
            resizeGrip.MouseDown += ResizeGripMouseDown; resizeGrip.MouseMove += ResizeGripMouseMove; resizeGrip.MouseUp += ResizeGripMouseUp;
            Controls.Add(resizeGrip);
            // BringToFront keeps the grip above the WebView2 after each resize. The IsDisposed
            // guard skips the work once the grip has been disposed.
            Resize += (_,_)=>{ if(resizeGrip.IsDisposed) return; resizeGrip.BringToFront(); UpdateWebViewScale(); };

            // Uses the shared environment when one was given. It then disables dev tools and the
            // default context menu and subscribes to page messages before navigating. Finally it
            // marks the core ready, applies the zoom and raises CoreReady, in that order.
            Load += async (_, _) =>
            {
                try
                {
                    if (environment != null)
                        await webView.EnsureCoreWebView2Async(environment);
                    else
                        await webView.EnsureCoreWebView2Async();
                    webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    webView.CoreWebView2.WebMessageReceived += WebMessageReceived;
                    webView.CoreWebView2.NavigateToString(Html);
                    coreReady = true;
                    UpdateWebViewScale();
                    CoreReady?.Invoke();
                }
                catch (Exception ex)
                {
                    // After any failure here, IsCoreReady reports false, and the label below
                    // covers the window with the exception message.
                    coreReady = false;
                    // Fallback verhindert leere schwarze Fenster, wenn WebView2 ausfällt.
                    var fallback = new Label
                    {
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                        ForeColor = Color.FromArgb(220, 180, 235),
                        BackColor = Color.FromArgb(7, 9, 16),
                        Font = new Font("Segoe UI", 10, FontStyle.Bold),
                        Text = "LIVE BATTLELOG\n\nWebView2 konnte nicht initialisiert werden.\n" + ex.Message
                    };
                    Controls.Add(fallback);
                    fallback.BringToFront();
                }
            };
        }

        /// <summary>
        /// A resize starts only on a left press and never in click-through mode. Capturing the
        /// mouse keeps MouseMove arriving after the cursor leaves the small grip.
        /// </summary>
        void ResizeGripMouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button!=MouseButtons.Left || clickThrough) return;
            resizing=true; resizeStartScreen=Cursor.Position; resizeStartSize=Size;
            resizeGrip.Capture=true;
        }

        void ResizeGripMouseMove(object? sender, MouseEventArgs e)
        {
            if (!resizing || clickThrough) return;
            Point p=Cursor.Position;
            // Offsets from the start point. For example, starting at 430x360 and dragging +50,
            // -200 gives a width of 480 and a height of max(220, 160) = 220.
            int dx=p.X-resizeStartScreen.X, dy=p.Y-resizeStartScreen.Y;
            Width=Math.Max(MinimumSize.Width, resizeStartSize.Width+dx);
            Height=Math.Max(MinimumSize.Height, resizeStartSize.Height+dy);
        }

        void ResizeGripMouseUp(object? sender, MouseEventArgs e)
        {
            // Only a left release ends the resize. It then asks the owner, through
            // SaveLayoutRequested, to persist the new layout.
            if(e.Button!=MouseButtons.Left)return;
            resizing=false; resizeGrip.Capture=false; SaveLayoutRequested?.Invoke();
        }

        /// <summary>
        /// Raised when a grip resize finishes; BeginNativeDrag does not raise it.
        /// </summary>
        public event Action? SaveLayoutRequested;

        // Startet den Windows-Fensterzug am aktuellen Cursor, sobald der Nutzer auf den
        // oberen Bereich klickt.
        public void BeginNativeDrag()
        {
            // Ignored in click-through mode or after disposal. Otherwise ReleaseCapture frees the
            // mouse so the synthetic caption press can start the system move loop.
            if (clickThrough || IsDisposed) return;
            ReleaseCapture();
            TopMost = true;
            SendMessage(Handle, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), IntPtr.Zero);
        }

        /// <summary>
        /// Answers hit tests itself. In click-through mode it returns -1 (HTTRANSPARENT), which
        /// passes the mouse to the window below. Otherwise a 22-pixel corner square reports a
        /// sizing border so Windows resizes natively, the top 58 pixels report a caption to match
        /// the 58px page header, and everything else is client area.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_NCHITTEST = 0x84, HTCLIENT = 1, HTBOTTOMRIGHT=17;
            if (m.Msg == WM_NCHITTEST)
            {
                // Click-through bleibt vollständig durchlässig; sonst bestimmt der Cursor den Fensterzug.
                if (clickThrough) { m.Result = (IntPtr)(-1); return; }
                var p = PointToClient(Cursor.Position);
                // In a 430x360 client, for example, any point with X >= 408 and Y >= 338 counts as
                // the sizing corner.
                if (p.X >= ClientSize.Width - 22 && p.Y >= ClientSize.Height - 22) { m.Result=(IntPtr)HTBOTTOMRIGHT; return; }
                if (p.Y >= 0 && p.Y <= 58) m.Result = (IntPtr)HTCAPTION;
                else m.Result = (IntPtr)HTCLIENT;
                return;
            }
            base.WndProc(ref m);
        }
        /// <summary>
        /// Adds WS_EX_TRANSPARENT (0x20) whenever the handle is created while click-through is on;
        /// SetClickThrough updates an existing window.
        /// </summary>
        protected override CreateParams CreateParams { get { var cp = base.CreateParams; if (clickThrough) cp.ExStyle |= 0x20; return cp; } }
        /// <summary>
        /// Rewrites the live extended style through GWL_EXSTYLE (-20). WS_EX_NOACTIVATE
        /// (0x08000000) is always added, and WS_EX_TRANSPARENT (0x20) follows value. Before the
        /// handle exists, only the flag is stored, and CreateParams applies it later.
        /// </summary>
        public void SetClickThrough(bool value)
        {
            clickThrough = value;
            if (IsHandleCreated)
            {
                int ex = GetWindowLong(Handle, -20);
                // Nicht-aktivierendes Fenster: Klicks bei deaktiviertem Durchklicken bleiben im Overlay,
                // verstecken das Overlay aber nicht und stehlen STO nicht den Fokus.
                ex |= 0x08000000;
                // For example, a style of 0x08000000 becomes 0x08000020 when value is true, and
                // clearing bit 0x20 turns it back when value is false.
                ex = value ? (ex | 0x20) : (ex & ~0x20);
                SetWindowLong(Handle, -20, ex);
            }
            // Hiding the grip means no resize can start in click-through mode; the page is then
            // told the new mode for its status line.
            resizeGrip.Visible=!value;
            SendOverlayState();
        }
        /// <summary>
        /// On resume, paused is cleared first so that the AddEvents flush posts the held events in
        /// order instead of storing them again. Any other call just stores the flag. Both paths
        /// resend state so the page status shows paused or monitoring.
        /// </summary>
        public void SetPaused(bool value)
        {
            if (paused && !value)
            {
                paused = false;
                if (pending.Count > 0)
                {
                    // Copies and clears before flushing, so the list is already empty when
                    // AddEvents runs.
                    var list = pending.ToArray(); pending.Clear(); AddEvents(list);
                }
                SendOverlayState(); return;
            }
            paused = value; SendOverlayState();
        }
        /// <summary>
        /// Drops held events and tells the page to zero its totals, clear its feed and restart its
        /// clock; the paused flag is left unchanged.
        /// </summary>
        public void ResetSession()
        {
            pending.Clear();
            if (webView.CoreWebView2 != null) webView.CoreWebView2.PostWebMessageAsJson("{\"type\":\"reset\"}");
        }
        /// <summary>
        /// Events with a blank Ability are removed first, and a batch left empty does nothing.
        /// While paused, the batch is kept. While the core is missing, the batch is discarded, not
        /// kept.
        /// </summary>
        public void AddEvents(IEnumerable<BattlelogEvent> events)
        {
            var batch = events.Where(e => !string.IsNullOrWhiteSpace(e.Ability)).ToArray(); if (batch.Length == 0) return;
            if (paused) { pending.AddRange(batch); return; }
            if (webView.CoreWebView2 == null) return;
            // Serialized with the C# property names, which the page's add function reads, for
            // example e.Ability and e.Amount.
            var msg = new { type = "events", events = batch };
            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(msg));
        }
        /// <summary>
        /// Posts the paused and click-through flags and the current opacity; it does nothing until
        /// the core exists.
        /// </summary>
        void SendOverlayState()
        {
            if (webView.CoreWebView2 == null) return;
            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type="state", paused, clickThrough, opacity=Opacity }));
        }
        /// <summary>
        /// Dispatches on the type field: hide, toggle pause, or drag. Malformed JSON, a missing
        /// type or a non-string type throws, and the empty catch ignores it.
        /// </summary>
        void WebMessageReceived(object? s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                using var d = JsonDocument.Parse(e.WebMessageAsJson);
                var t = d.RootElement.GetProperty("type").GetString();
                if (t == "hide") Hide();
                else if (t == "pause") SetPaused(!paused);
                else if (t == "drag") BeginNativeDrag();
            }
            catch { }
        }

        /// <summary>
        /// The page keeps running totals. DPS and HPS divide damage and healing by the seconds
        /// since load or reset, with at least 1 second. Crits show as a percentage of all events,
        /// and the bars fill at 100,000 damage and 1,000 events. The feed keeps the 8 newest rows,
        /// newest on top. fmt shortens 1,234,567 to 1.2M and 1,500 to 1.5K. Only positive non-heal
        /// amounts count as damage. Inside this verbatim string, "" stands for one double quote.
        /// </summary>
        static readonly string Html = @"<!doctype html><html><head><meta charset='utf-8'><style>
*{box-sizing:border-box}html,body{margin:0;width:100%;height:100%;overflow:hidden;background:#070910;color:#eee;font-family:'Segoe UI',Arial,sans-serif}body{--hud-scale:1;}
body{background:radial-gradient(circle at 50% 0%,rgba(142,66,255,.18),transparent 48%),linear-gradient(180deg,#0c0a13,#05060a)}
#scan{position:fixed;inset:0;pointer-events:none;background:linear-gradient(180deg,transparent,rgba(185,105,255,.08),transparent);height:30%;animation:scan 4s linear infinite;opacity:.45}@keyframes scan{from{transform:translateY(-130%)}to{transform:translateY(420%)}}
.header{height:58px;flex:0 0 58px;padding:10px 12px;border-bottom:1px solid #39225a;background:rgba(13,9,22,.94);display:flex;align-items:center;gap:10px;cursor:move;user-select:none}.sig{width:9px;height:9px;border-radius:50%;background:#62e4a4;box-shadow:0 0 13px #62e4a4;animation:pulse 1.5s infinite}.title{font-size:12px;font-weight:900;letter-spacing:1.8px;color:#e9dcf8}.sub{font:8px Consolas;color:#857895;letter-spacing:1px;margin-top:2px}.spacer{flex:1}.metric{text-align:right}.metric b{font-size:18px;color:#f0ddff;text-shadow:0 0 15px #a95ee6}.metric span{display:block;font:7px Consolas;color:#776a83;letter-spacing:1px}@keyframes pulse{50%{opacity:.3}}
.panel{padding:9px 11px;flex:1 1 auto;min-height:0;display:flex;flex-direction:column}.target{display:flex;align-items:center;gap:9px;padding:7px 9px;border:1px solid #302043;background:rgba(20,13,30,.72);border-radius:8px;margin-bottom:8px}.target .orb{font-size:18px;color:#c783ff;text-shadow:0 0 15px #a64ee8}.target strong{font-size:11px}.target small{display:block;color:#766b82;font:7px Consolas;margin-top:2px}.feed{flex:1 1 auto;min-height:80px;overflow:auto;scroll-behavior:smooth;display:flex;flex-direction:column;gap:5px}.row{position:relative;padding:6px 8px;border:1px solid #241a31;border-radius:7px;background:rgba(12,10,17,.78);animation:enter .28s ease-out}.row.new{box-shadow:0 0 18px rgba(177,88,240,.12);border-color:#4a2c67}.row.crit{border-color:#9a55cf;background:linear-gradient(90deg,rgba(91,39,125,.28),rgba(20,12,28,.8));animation:crit .45s ease-out}.row.heal{border-color:#2f7054}.time{font:7px Consolas;color:#665b70;float:right}.ability{font-size:10px;font-weight:800;color:#ddd0e8}.amount{font-size:13px;font-weight:950;color:#d9a8ff;margin-left:6px}.crit .amount{font-size:17px;color:#f1c7ff;text-shadow:0 0 13px #bd63ef}.heal .amount{color:#70e1a5}.meta{font:7px Consolas;color:#786c82;margin-top:2px}.flag{font-size:7px;color:#cf91ff;margin-left:5px}@keyframes enter{from{opacity:0;transform:translateX(18px)}to{opacity:1;transform:none}}@keyframes crit{0%{transform:scale(1.06);filter:brightness(1.7)}100%{transform:none;filter:none}}
.footer{display:grid;grid-template-columns:1fr 1fr 1fr;gap:6px;margin-top:8px}.card{padding:8px;border:1px solid #2a1d38;background:#0c0911;border-radius:7px}.card span{display:block;font:7px Consolas;color:#74677d;letter-spacing:1px}.card b{display:block;font-size:14px;margin-top:3px;color:#e8d6f4}.bar{height:3px;background:#21172b;border-radius:5px;margin-top:5px;overflow:hidden}.bar i{display:block;height:100%;width:0;background:#ad61e4;transition:width .35s}.paused{color:#ffbf75!important}.hint{position:absolute;bottom:5px;right:8px;font:6px Consolas;color:#4f4658}
</style></head><body><div id='scan'></div><div class='header' id='header'><div class='sig'></div><div><div class='title'>LIVE BATTLELOG</div><div class='sub' id='status'>MONITORING · READY</div></div><div class='spacer'></div><div class='metric'><b id='dps'>0</b><span>DPS</span></div><div class='metric'><b id='hps'>0</b><span>HPS</span></div></div><div class='panel'><div class='target'><div class='orb'>◈</div><div><strong id='target'>NO ACTIVE TARGET</strong><small id='player'>LIVE COMBAT</small></div></div><div class='feed' id='feed'></div><div class='footer'><div class='card'><span>DAMAGE</span><b id='damage'>0</b><div class='bar'><i id='damageBar'></i></div></div><div class='card'><span>CRITS</span><b id='crits'>0%</b><div class='bar'><i id='critBar'></i></div></div><div class='card'><span>EVENTS</span><b id='events'>0</b><div class='bar'><i id='eventBar'></i></div></div></div></div><div class='hint'>DRAG HEADER · MAIN WINDOW CONTROLS PAUSE</div>
<script>
const $=id=>document.getElementById(id);let totalDamage=0,totalHeal=0,crit=0,count=0,started=Date.now();
function fmt(n){if(!isFinite(n))return '0';if(Math.abs(n)>=1e6)return (n/1e6).toFixed(1)+'M';if(Math.abs(n)>=1e3)return (n/1e3).toFixed(1)+'K';return Math.round(n).toLocaleString()}
function esc(s){return String(s??'').replace(/[&<>""']/g,m=>({'&':'&amp;','<':'&lt;','>':'&gt;','""':'&quot;',""'"":'&#39;'}[m]))}
function add(e){const row=document.createElement('div');row.className='row new '+(e.Critical?'crit ':'')+(e.Heal?'heal':'');row.innerHTML=`<span class='time'>${esc(e.Time)}</span><div class='ability'>${esc(e.Ability)} <span class='amount'>${e.Heal?'+':''}${fmt(Math.abs(e.Amount))}</span>${e.Critical?""<span class='flag'>CRITICAL</span>"":''}</div><div class='meta'>${esc(e.Source)} → ${esc(e.Target)} · ${esc(e.Type)}</div>`;$('feed').prepend(row);while($('feed').children.length>8)$('feed').lastChild.remove();setTimeout(()=>row.classList.remove('new'),450);if(e.Target)$('target').textContent=e.Target;if(e.Heal)totalHeal+=Math.abs(e.Amount);else if(e.Amount>0)totalDamage+=e.Amount;if(e.Critical)crit++;count++;}
function update(){const sec=Math.max(1,(Date.now()-started)/1000);$('dps').textContent=fmt(totalDamage/sec);$('hps').textContent=fmt(totalHeal/sec);$('damage').textContent=fmt(totalDamage);$('crits').textContent=count?Math.round(crit/count*100)+'%':'0%';$('events').textContent=count;$('damageBar').style.width=Math.min(100,totalDamage/100000*100)+'%';$('critBar').style.width=Math.min(100,crit/Math.max(1,count)*100)+'%';$('eventBar').style.width=Math.min(100,count/1000*100)+'%'}
$('header').addEventListener('mousedown',e=>{if(e.button===0)window.chrome?.webview?.postMessage({type:'drag'})});
window.chrome?.webview?.addEventListener('message',ev=>{const m=ev.data||{};if(m.type==='reset'){totalDamage=0;totalHeal=0;crit=0;count=0;started=Date.now();$('feed').innerHTML='';$('target').textContent='NO ACTIVE TARGET';update()}else if(m.type==='events'){(m.events||[]).forEach(add);update()}else if(m.type==='state'){$('status').textContent=m.paused?'PAUSED / FROZEN':(m.clickThrough?'MONITORING · CLICK-THROUGH':'MONITORING · ACTIVE');$('status').className=m.paused?'paused':''}});setInterval(update,1000);update();
</script></body></html>";
    }
    /// <summary>
    /// Same window mechanics as the battlelog overlay (header drag, grip resize, click-through,
    /// pause buffer), applied to chat lines. It adds a show-original toggle and has no page zoom.
    /// </summary>
    public sealed class ChatTranslatorOverlayForm : Form
    {
        readonly WebView2 webView = new() { Dock = DockStyle.Fill };
        readonly CoreWebView2Environment? environment;
        bool coreReady;
        bool clickThrough;
        bool paused;
        /// <summary>
        /// Sent in every state message; the page uses it to toggle the body class that reveals
        /// original lines.
        /// </summary>
        bool showOriginal;
        /// <summary>
        /// Messages kept while paused, in arrival order, until resume or reset.
        /// </summary>
        readonly List<ChatMessage> pending = new();

        public bool Paused => paused;
        public bool IsCoreReady => coreReady && webView.CoreWebView2 != null;
        /// <summary>
        /// Raised once by the Load handler, after the initial state message has been posted.
        /// </summary>
        public event Action? CoreReady;
        public bool ClickThrough => clickThrough;
        /// <summary>
        /// Values are clamped to 0.25 through 1.0, as on the battlelog overlay.
        /// </summary>
        public double OverlayOpacity { get => Opacity; set => Opacity = Math.Clamp(value, 0.25, 1.0); }
        /// <summary>
        /// Bottom-right resize handle; it works the same way as on the battlelog overlay.
        /// </summary>
        readonly Panel resizeGrip;
        bool resizing;
        Point resizeStartScreen;
        Size resizeStartSize;

        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", SetLastError = true)] static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", SetLastError = true)] static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        const int WM_NCLBUTTONDOWN = 0xA1;
        const int HTCAPTION = 0x2;

        public ChatTranslatorOverlayForm(CoreWebView2Environment? sharedEnvironment = null)
        {
            environment = sharedEnvironment;
            Text = "STO Chat Translator";
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = true;
            ShowIcon = false;
            StartPosition = FormStartPosition.Manual;
            // The default size is larger than the battlelog overlay, and nothing scales the page
            // with it.
            Size = new Size(480, 500);
            // The same floor MainForm applies to stored chat overlay sizes.
            MinimumSize = new Size(320, 300);
            BackColor = Color.FromArgb(7, 9, 16);
            Padding = Padding.Empty;
            Controls.Add(webView);
            resizeGrip = new Panel { Size = new Size(18,18), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, BackColor = Color.Transparent, Cursor = Cursors.SizeNWSE };
            resizeGrip.Location = new Point(ClientSize.Width-resizeGrip.Width, ClientSize.Height-resizeGrip.Height);
            resizeGrip.Paint += (_,e)=>{using var pen=new Pen(Color.FromArgb(150,190,120,235),1.5f);
                for(int i=4;i<=14;i+=4)e.Graphics.DrawLine(pen,resizeGrip.Width-i,resizeGrip.Height-2,resizeGrip.Width-2,resizeGrip.Height-i);};
            resizeGrip.MouseDown += ResizeGripMouseDown; resizeGrip.MouseMove += ResizeGripMouseMove; resizeGrip.MouseUp += ResizeGripMouseUp;
            Controls.Add(resizeGrip);
            // Only keeps the grip on top; without zoom, the page layout simply reflows to the new
            // size.
            Resize += (_,_)=>{ if(!resizeGrip.IsDisposed) resizeGrip.BringToFront(); };

            // Same setup as the battlelog overlay, except that it posts the current state right
            // after navigation instead of applying a zoom.
            Load += async (_, _) =>
            {
                try
                {
                    if (environment != null)
                        await webView.EnsureCoreWebView2Async(environment);
                    else
                        await webView.EnsureCoreWebView2Async();
                    webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    webView.CoreWebView2.WebMessageReceived += WebMessageReceived;
                    webView.CoreWebView2.NavigateToString(Html);
                    coreReady = true;
                    SendOverlayState();
                    CoreReady?.Invoke();
                }
                catch (Exception ex)
                {
                    coreReady = false;
                    var fallback = new Label
                    {
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                        ForeColor = Color.FromArgb(220, 180, 235),
                        BackColor = Color.FromArgb(7, 9, 16),
                        Font = new Font("Segoe UI", 10, FontStyle.Bold),
                        Text = "CHAT TRANSLATOR\n\nWebView2 konnte nicht initialisiert werden.\n" + ex.Message
                    };
                    Controls.Add(fallback);
                    fallback.BringToFront();
                }
            };
        }

        void ResizeGripMouseDown(object? sender, MouseEventArgs e)
        {
            // A left press starts a resize, except in click-through mode; capturing the mouse
            // keeps moves arriving off the grip.
            if (e.Button!=MouseButtons.Left || clickThrough) return;
            resizing=true; resizeStartScreen=Cursor.Position; resizeStartSize=Size;
            resizeGrip.Capture=true;
        }

        void ResizeGripMouseMove(object? sender, MouseEventArgs e)
        {
            if (!resizing || clickThrough) return;
            Point p=Cursor.Position;
            // For example, starting at 480x500 and dragging -300, +40 gives a width of max(320,
            // 180) = 320 and a height of 540.
            Width=Math.Max(MinimumSize.Width, resizeStartSize.Width+p.X-resizeStartScreen.X);
            Height=Math.Max(MinimumSize.Height, resizeStartSize.Height+p.Y-resizeStartScreen.Y);
        }

        void ResizeGripMouseUp(object? sender, MouseEventArgs e)
        {
            // A left release ends the resize and asks the owner to save the layout.
            if(e.Button!=MouseButtons.Left)return;
            resizing=false; resizeGrip.Capture=false; SaveLayoutRequested?.Invoke();
        }

        public event Action? SaveLayoutRequested;

        /// <summary>
        /// Ignored in click-through mode or after disposal; otherwise it hands the press to the
        /// system move loop through a synthetic caption click.
        /// </summary>
        public void BeginNativeDrag()
        {
            if (clickThrough || IsDisposed) return;
            ReleaseCapture();
            TopMost = true;
            SendMessage(Handle, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), IntPtr.Zero);
        }

        /// <summary>
        /// Same hit-test rules as the battlelog overlay: transparent in click-through mode, then
        /// the 22-pixel sizing corner, then caption or client area.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_NCHITTEST = 0x84, HTCLIENT = 1, HTBOTTOMRIGHT=17;
            if (m.Msg == WM_NCHITTEST)
            {
                if (clickThrough) { m.Result = (IntPtr)(-1); return; }
                var p = PointToClient(Cursor.Position);
                if (p.X >= ClientSize.Width - 22 && p.Y >= ClientSize.Height - 22) { m.Result=(IntPtr)HTBOTTOMRIGHT; return; }
                // The top 48 pixels match the header height in the page CSS.
                m.Result = (IntPtr)(p.Y >= 0 && p.Y <= 48 ? HTCAPTION : HTCLIENT);
                return;
            }
            base.WndProc(ref m);
        }
        /// <summary>
        /// Applies WS_EX_TRANSPARENT when the handle is created while click-through is on.
        /// </summary>
        protected override CreateParams CreateParams { get { var cp = base.CreateParams; if (clickThrough) cp.ExStyle |= 0x20; return cp; } }
        public void SetClickThrough(bool value)
        {
            clickThrough = value;
            if (IsHandleCreated)
            {
                // GWL_EXSTYLE with WS_EX_NOACTIVATE, and WS_EX_TRANSPARENT while click-through is on.
                int ex = GetWindowLong(Handle, -20) | 0x08000000;
                SetWindowLong(Handle, -20, value ? (ex | 0x20) : (ex & ~0x20));
            }
            // Hiding the grip in click-through mode means no resize can start; the page then gets
            // the new state.
            resizeGrip.Visible=!value;
            SendOverlayState();
        }
        /// <summary>
        /// Changes only the page's body class; an original line that differs from its translation
        /// is already in the row, so toggling reveals or hides it without resending messages.
        /// </summary>
        public void SetShowOriginal(bool value)
        {
            showOriginal = value;
            SendOverlayState();
        }
        public void SetPaused(bool value)
        {
            // Paused is cleared before the flush, so AddMessages sends the kept messages in their
            // order instead of keeping them again.
            if (paused && !value)
            {
                paused = false;
                if (pending.Count > 0)
                {
                    var list = pending.ToArray(); pending.Clear(); AddMessages(list);
                }
                SendOverlayState(); return;
            }
            paused = value; SendOverlayState();
        }
        /// <summary>
        /// Drops held messages and tells the page to clear its feed; the paused and show-original
        /// flags stay as they are.
        /// </summary>
        public void ResetSession()
        {
            pending.Clear();
            if (webView.CoreWebView2 != null) webView.CoreWebView2.PostWebMessageAsJson("{\"type\":\"reset\"}");
        }
        /// <summary>
        /// Unlike AddEvents, no message is filtered out. An empty batch returns early, batches are
        /// kept while paused, and a batch that arrives before the core exists is discarded.
        /// </summary>
        public void AddMessages(IEnumerable<ChatMessage> messages)
        {
            var batch = messages.ToArray(); if (batch.Length == 0) return;
            if (paused) { pending.AddRange(batch); return; }
            if (webView.CoreWebView2 == null) return;
            // ChatMessage serializes with its C# property names, which the page script reads.
            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "messages", messages = batch }));
        }
        /// <summary>
        /// Posts paused, clickThrough and showOriginal; it does nothing until the core exists.
        /// </summary>
        void SendOverlayState()
        {
            if (webView.CoreWebView2 == null) return;
            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type="state", paused, clickThrough, showOriginal }));
        }
        /// <summary>
        /// Dispatches on the type field: hide, toggle pause, or drag. Malformed messages throw
        /// inside the try and are ignored.
        /// </summary>
        void WebMessageReceived(object? s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                using var d = JsonDocument.Parse(e.WebMessageAsJson);
                var t = d.RootElement.GetProperty("type").GetString();
                if (t == "hide") Hide();
                else if (t == "pause") SetPaused(!paused);
                else if (t == "drag") BeginNativeDrag();
            }
            catch { }
        }

        /// <summary>
        /// The page keeps the 60 newest messages, newest at the bottom. The original line shows
        /// under the translation only while show-original is on and the two differ.
        /// </summary>
        static readonly string Html = @"<!doctype html><html><head><meta charset='utf-8'><style>
*{box-sizing:border-box}html,body{margin:0;width:100%;height:100%;overflow:hidden;background:#070910;color:#eee;font-family:'Segoe UI',Arial,sans-serif}
body{display:flex;flex-direction:column;background:radial-gradient(circle at 50% 0%,rgba(142,66,255,.18),transparent 48%),linear-gradient(180deg,#0c0a13,#05060a)}
.header{height:48px;flex:0 0 48px;padding:8px 12px;border-bottom:1px solid #39225a;background:rgba(13,9,22,.94);display:flex;align-items:center;gap:10px;cursor:move;user-select:none}.title{font-size:12px;font-weight:900;letter-spacing:1.8px;color:#e9dcf8}.sub{font:8px Consolas;color:#857895;letter-spacing:1px;margin-top:2px}.paused{color:#ffbf75}
.feed{flex:1 1 auto;min-height:0;overflow:auto;padding:8px 10px;display:flex;flex-direction:column;gap:5px}.row{padding:6px 8px;border:1px solid #241a31;border-left:3px solid #8e42ff;border-radius:7px;background:rgba(12,10,17,.78)}
.row.npc{border-left-color:#d9a441}.row.system{border-left-color:#5f8fd8;opacity:.85}.row.emote{border-left-color:#62e4a4;font-style:italic}.meta{font:8px Consolas;color:#786c82}.meta b{color:#cf91ff}.text{font-size:12px;color:#eadff5;margin-top:2px}.orig{display:none;font-size:10px;color:#857895;margin-top:2px}body.showOriginal .orig{display:block}
</style></head><body><div class='header' id='header'><div><div class='title'>CHAT TRANSLATOR</div><div class='sub' id='status'>WAITING FOR CHAT</div></div></div><div class='feed' id='feed'></div>
<script>
const $=id=>document.getElementById(id);
function esc(s){return String(s??'').replace(/[&<>""']/g,m=>({'&':'&amp;','<':'&lt;','>':'&gt;','""':'&quot;',""'"":'&#39;'}[m]))}
function add(m){const row=document.createElement('div');row.className='row '+String(m.Category||'CHAT').toLowerCase();const orig=m.Original&&m.Original!==m.Translation?`<div class='orig'>${esc(m.Original)}</div>`:'';row.innerHTML=`<div class='meta'>${esc(m.Time)} · ${esc(m.ChannelName||m.Channel)} · <b>${esc(m.Sender)}</b></div><div class='text'>${esc(m.Translation||m.Original)}</div>${orig}`;$('feed').append(row);while($('feed').children.length>60)$('feed').firstChild.remove();$('feed').scrollTop=$('feed').scrollHeight}
$('header').addEventListener('mousedown',e=>{if(e.button===0)window.chrome?.webview?.postMessage({type:'drag'})});
window.chrome?.webview?.addEventListener('message',ev=>{const m=ev.data||{};if(m.type==='reset')$('feed').innerHTML='';else if(m.type==='messages')(m.messages||[]).forEach(add);else if(m.type==='state'){document.body.classList.toggle('showOriginal',!!m.showOriginal);$('status').textContent=m.paused?'PAUSED':(m.clickThrough?'TRANSLATING · CLICK-THROUGH':'TRANSLATING · ACTIVE');$('status').className='sub'+(m.paused?' paused':'')}});
</script></body></html>";
    }
    /// <summary>
    /// One chat line as posted to the page, where Channel and Category default to "CHAT". The page
    /// shows Translation, or Original when Translation is empty, and ChannelName, or Channel when
    /// ChannelName is empty. It lowercases Category into a row class, so "NPC", "SYSTEM" and
    /// "EMOTE" get their own border styles.
    /// </summary>
    public sealed class ChatMessage
    {
        public string Time { get; set; } = "";
        public string Channel { get; set; } = "CHAT";
        public string ChannelName { get; set; } = "";
        public string Sender { get; set; } = "";
        public string Original { get; set; } = "";
        public string Translation { get; set; } = "";
        public string Language { get; set; } = "";
        public string Category { get; set; } = "CHAT";
    }
}
