/*
 * Hosts a native WebView2 browser inside a WinForms control and starts it in stages.
 * EnsureEnvironment checks the user data folder, the loader DLL, the runtime version and the page
 * files, then gets a process-wide shared environment. OnEnvironmentReady creates a controller, and
 * OnControllerReady configures it, maps the virtual host name to the page folder and wires the
 * events. Every background continuation goes back to the UI thread through Ui before it touches
 * control state, and any failure on this path calls Fail, which marks the host dead for good.
 * Navigation requested before the browser exists is parked in _pendingUrl, and outgoing JSON is
 * queued until the page posts "ready".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Peltaren.Services;

namespace Peltaren.Palette
{
    /// <summary>
    /// 三维图库的宿主 —— 一个原生 WebView2 控件，嵌在面板里，显示本地的三维图库页面（Hw3DCards.html）。
    ///
    /// 铁律：出任何问题都不能崩 CAD。构造函数全程不碰 WebView2；真正初始化全程包 try/catch，失败原因写进 FailReason 供侧板状态行显示；
    /// 创建一旦失败这个控件就整个失活（IsDead），绝不反复重试。
    ///
    /// 页面与宿主通过 postMessage 桥接：页面发来的 JSON 经 MessageFromPage 交给侧板，宿主发往页面的消息走 SendToPage。
    /// </summary>
    public sealed class Hw3DWebHost : Control
    {
        /// <summary>页面虚拟主机名 —— 页面文件目录映射到这个地址。</summary>
        public const string HostName = "lorvitor.local";

        /// <summary>面板里全部 WebView2 共用的一份环境。WebView2 要求同一个用户数据目录只对应一个环境。</summary>
        private static Task<CoreWebView2Environment> _envTask;

        /// <summary>
        /// Guards every read and write of _envTask, both in SharedEnvironmentAsync and in its
        /// failure continuation, which runs on a pool thread.
        /// </summary>
        private static readonly object _envGate = new object();

        /// <summary>
        /// These three are filled at successive start-up stages; a non-null _core is what IsReady
        /// reports and what Navigate checks to choose between sending now and parking the address.
        /// </summary>
        private CoreWebView2Environment _env;
        private CoreWebView2Controller _ctl;
        private CoreWebView2 _core;

        /// <summary>异步环境已发出去过否（防窗体句柄重建时重复发起）。</summary>
        private bool _envStarted;

        /// <summary>宿主已失活：创建失败或被关掉之后再也不生成 WebView（不再回头）。</summary>
        private bool _dead;

        /// <summary>环境就绪之前收到的导航请求，挂着等就绪后再发。</summary>
        private string _pendingUrl;

        /// <summary>页面文件所在的落地目录（Hw3DWebFiles.Ensure() 的结果）。</summary>
        private string _webDir;

        /// <summary>宿主↔页面桥是否已就绪（收到页面的 "ready"）。</summary>
        private bool _pageReady;

        /// <summary>页面发来的消息（UI 线程）。</summary>
        public event Action<PageMessage> MessageFromPage;

        /// <summary>哪个 WebView2 运行时版本在用（没取到时为 null）。</summary>
        public string RuntimeVersion { get; private set; }

        /// <summary>WebView2 已经可以导航了。</summary>
        public bool IsReady { get { return _core != null; } }

        /// <summary>控件已经失活。</summary>
        public bool IsDead { get { return _dead; } }

        /// <summary>失活的原因（给侧板状态行看的）。没失活就是 null。</summary>
        public string FailReason { get; private set; }

        /// <summary>失败是不是「只有装 WebView2 运行时一种解法」。</summary>
        public bool NeedsRuntimeInstall { get; private set; }

        /// <summary>
        /// Outgoing JSON waiting for the page's ready handshake, kept in send order and capped at
        /// 64 entries by SendToPage.
        /// </summary>
        private readonly List<string> _pendingMsgs = new List<string>();

        /// <summary>WebView2 起不来或中途失败时触发，参数是失败原因。</summary>
        public event Action<string> Failed;

        /// <summary>页面导航成功完成时触发，参数是当前地址。</summary>
        public event Action<string> Navigated;

        /// <summary>当前导航到的地址（从发出导航就记下）。</summary>
        public string CurrentUrl { get; private set; }

        /// <summary>
        /// Only colours are set here; WebView2 start-up begins in OnHandleCreated, and this colour
        /// matches the controller's DefaultBackgroundColor set in OnControllerReady.
        /// </summary>
        public Hw3DWebHost()
        {
            BackColor = Color.FromArgb(33, 40, 48);
            AllowDrop = false;
        }

        /// <summary>发一条 JSON 给页面（经 PostWebMessageAsJson，页面里是 event.data）。桥没就绪或发送失败就缓存着，就绪后补发。</summary>
        public bool SendToPage(string json)
        {
            // A dead host or empty text returns false and queues nothing.
            if (_dead || string.IsNullOrEmpty(json)) return false;
            // A direct send needs both the browser core and the page's "ready" message; before the
            // handshake the page may not be listening yet.
            if (_core != null && _pageReady)
            {
                try { _core.PostWebMessageAsJson(json); return true; }
                catch { }
            }
            // A post that throws also falls through to here, so that message is tried again at the
            // next flush.
            _pendingMsgs.Add(json);
            // Example: with 64 messages queued, the next Add makes Count 65 and the oldest one is
            // removed, so the newest 64 are kept.
            if (_pendingMsgs.Count > 64) _pendingMsgs.RemoveAt(0);
            return false;
        }

        /// <summary>把已缓存的消息逐条补发出去（桥握手成功时调一次）。</summary>
        private void FlushPending()
        {
            if (_core == null || _pendingMsgs.Count == 0) return;
            // The queue is copied and cleared before posting, so a post that throws during the
            // flush drops that message instead of queuing it again.
            string[] batch = _pendingMsgs.ToArray();
            _pendingMsgs.Clear();
            foreach (var j in batch)
            {
                try { _core.PostWebMessageAsJson(j); }
                catch { }
            }
        }

        /// <summary>页面发来的消息。</summary>
        private void OnPageMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            PageMessage msg;
            // Reading the message text, deserialising it, getting an empty string, a null result
            // or a missing type all end with the message being dropped silently.
            try
            {
                string raw = null;
                try { raw = e.WebMessageAsJson; } catch { }
                if (string.IsNullOrEmpty(raw)) return;
                msg = JsonConvert.DeserializeObject<PageMessage>(raw);
            }
            catch
            {
                return;
            }
            if (msg == null || string.IsNullOrEmpty(msg.Type)) return;

            // 先记下桥已就绪，再补发缓存的消息。
            if (msg.Type == "ready")
            {
                _pageReady = true;
                FlushPending();
            }

            try
            {
                // The "ready" message is still passed to subscribers after the flush, and
                // subscriber exceptions are swallowed so none escape into the WebView2 callback.
                var handler = MessageFromPage;
                if (handler != null) handler(msg);
            }
            catch { }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // On a recreated handle this re-parents the controller that OnHandleDestroyed had
            // moved away and resizes it; on the first creation _ctl is still null and only
            // EnsureEnvironment does work.
            try { if (_ctl != null) { _ctl.ParentWindow = Handle; SyncBounds(); } } catch { }
            // EnsureEnvironment returns at once after its first real run, so recreating the handle
            // never starts a second start-up.
            EnsureEnvironment();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // 句柄销毁时把控制器暂挂到消息窗口（HWND_MESSAGE），句柄重建后再挂回来。
            try { if (_ctl != null) _ctl.ParentWindow = new IntPtr(-3); } catch { }
            base.OnHandleDestroyed(e);
        }

        /// <summary>用户数据目录（给 WebView2 用）。全 CAD 面板共用一份。</summary>
        public static string UserDataFolder()
        {
            // Returns null when the local application data path is empty or the lookup throws;
            // EnsureEnvironment turns that into a failure.
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(localAppData)) return null;
                return System.IO.Path.Combine(System.IO.Path.Combine(localAppData, "lorvitor"), "webview2");
            }
            catch { return null; }
        }

        /// <summary>
        /// 这个进程里「全 CAD 面板共用」的那一份 WebView2 环境（异步创建）。
        /// 窗体句柄每次重建都会再走一遍 EnsureEnvironment，所以环境得是进程级单例而不是实例字段。
        /// 创建失败或取消的任务不缓存，下次再请求时重新创建。
        /// </summary>
        private static Task<CoreWebView2Environment> SharedEnvironmentAsync(string udf)
        {
            lock (_envGate)
            {
                // A running or completed task is reused, so every host in the process shares one
                // environment.
                if (_envTask != null && !_envTask.IsFaulted && !_envTask.IsCanceled)
                    return _envTask;
                Task<CoreWebView2Environment> t = CoreWebView2Environment.CreateAsync(null, udf, null);
                // The task is stored before the continuation is attached, so the continuation can
                // compare against it.
                _envTask = t;
                t.ContinueWith(x =>
                {
                    if (!x.IsFaulted && !x.IsCanceled) return;
                    // The reference check keeps a newer task, created after this one failed, from
                    // being cleared.
                    lock (_envGate) { if (ReferenceEquals(_envTask, t)) _envTask = null; }
                });
                return t;
            }
        }

        /// <summary>预加载 WebView2Loader.dll 的结果：null = 还没试过，空串 = 成功，其它 = 失败原因。</summary>
        private static string _loaderTried;

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        /// <summary>
        /// 主动把插件目录里的 WebView2Loader.dll 装进当前进程，返回预加载没装上的原因（null 表示装上了）。
        /// </summary>
        public static string PreloadLoader()
        {
            // The cached result is returned without calling LoadLibraryW again: an empty string
            // maps to null for success, and any other text is the earlier failure reason.
            if (_loaderTried != null) return _loaderTried.Length == 0 ? null : _loaderTried;
            try
            {
                string dir = null;
                try { dir = System.IO.Path.GetDirectoryName(typeof(Hw3DWebHost).Assembly.Location); } catch { }
                if (string.IsNullOrEmpty(dir)) { _loaderTried = "拿不到插件所在目录（Assembly.Location 为空）"; return _loaderTried; }
                string dll = System.IO.Path.Combine(dir, "WebView2Loader.dll");
                if (!System.IO.File.Exists(dll)) { _loaderTried = "插件目录里没有 WebView2Loader.dll：" + dll; return _loaderTried; }
                // Loading by full path surfaces a load problem here, with its own Win32 error,
                // rather than later as a general WebView2 exception.
                IntPtr h = LoadLibraryW(dll);
                if (h == IntPtr.Zero)
                {
                    // The error code can be read because the import declares SetLastError = true.
                    int le = Marshal.GetLastWin32Error();
                    // One specific error code gets its own bitness message; every other code is
                    // reported with its number.
                    _loaderTried = le == 193
                        ? "WebView2Loader.dll 位数不对（本插件是 x64，loader 却是 32 位）：" + dll
                        : "加载 WebView2Loader.dll 失败（Win32 错误 " + le + "）：" + dll;
                    return _loaderTried;
                }
                _loaderTried = ""; // 非 null 空串 = 预加载成功
                return null;
            }
            catch (Exception ex) { _loaderTried = "预加载 WebView2Loader.dll 出错：" + ex.Message; return _loaderTried; }
        }

        /// <summary>
        /// _dead and FailReason are set before Failed is raised, so handlers already see IsDead
        /// true and the reason; handler exceptions are swallowed.
        /// </summary>
        private void Fail(string why)
        {
            _dead = true;
            FailReason = why;
            try { var h = Failed; if (h != null) h(why); } catch { }
        }

        private void EnsureEnvironment()
        {
            // _envStarted is set before any check that can fail, so a failed start is never
            // retried, and each failure also sets _dead.
            if (_envStarted || _dead) return;
            // Without a handle this returns before setting _envStarted, so the later
            // OnHandleCreated still starts the work.
            if (!IsHandleCreated || IsDisposed) return;
            _envStarted = true;

            string udf = UserDataFolder();
            if (string.IsNullOrEmpty(udf)) { Fail("找不到可写的用户数据目录（%LOCALAPPDATA% 取不到）"); return; }
            try { if (!System.IO.Directory.Exists(udf)) System.IO.Directory.CreateDirectory(udf); }
            catch (Exception ex) { Fail("建不了用户数据目录：" + udf + "（" + ex.Message + "）"); return; }

            // 先把 WebView2Loader.dll 主动装进当前进程，再去碰 WebView2 —— 让真实原因可见。
            string loaderIssue = PreloadLoader();

            // 运行时版本（没装会取不到）。
            try
            {
                // The version query also tests whether the runtime is present; an empty version
                // string is turned into an exception so it reaches the same handler.
                RuntimeVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(null);
                if (string.IsNullOrEmpty(RuntimeVersion)) throw new Exception("返回空版本号");
            }
            catch (Exception ex)
            {
                // 加载链断了（找不到 dll / 位数不对）不是装运行时能解决的，要和「没装运行时」分开报。
                string prefix = loaderIssue == null ? "" : "；另外：" + loaderIssue;
                // Example: a DllNotFoundException, thrown directly or as the inner exception,
                // gives the load-chain message and leaves NeedsRuntimeInstall false; any other
                // exception sets it true. Both messages end with the loader issue when there is
                // one.
                bool loadChainIssue = ex is System.DllNotFoundException || ex is System.BadImageFormatException
                    || ex.InnerException is System.DllNotFoundException;
                if (loadChainIssue) Fail("WebView2 的加载链断了 —— 不是没装运行时，别急着重装。原因：" + ex.Message + prefix);
                else
                {
                    NeedsRuntimeInstall = true;
                    Fail("这台机器上没装 WebView2 运行时（装一次永久可用）。原因：" + ex.Message + prefix);
                }
                return;
            }

            // 页面文件就位。
            _webDir = Hw3DWebFiles.Ensure();
            // An empty directory counts as failure; Hw3DWebFiles.LastError supplies the text, with
            // a fixed fallback when it is null.
            if (string.IsNullOrEmpty(_webDir))
            {
                Fail("三维图库的页面文件没法就位：" + (Hw3DWebFiles.LastError ?? "未知原因"));
                return;
            }

            // This continuation runs off the UI thread, so both outcomes go through Ui before
            // touching control state.
            SharedEnvironmentAsync(udf).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    // The first inner exception is unwrapped from the aggregate so the status line
                    // shows its message.
                    var ex = t.Exception != null && t.Exception.InnerException != null ? t.Exception.InnerException : t.Exception;
                    Ui(() => Fail("WebView2 环境创建失败：" + (ex == null ? "未知" : ex.Message)));
                    return;
                }
                var env = t.Result;
                Ui(() => OnEnvironmentReady(env));
            });
        }

        /// <summary>把一段工作切回 UI 线程。窗体已死或句柄没建就默默丢掉（不抛、不重试）。</summary>
        private void Ui(Action a)
        {
            if (a == null) return;
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                // BeginInvoke queues the work without blocking the calling thread; on the UI
                // thread the action runs inline.
                if (InvokeRequired) BeginInvoke(a);
                else a();
            }
            catch { }
        }

        private void OnEnvironmentReady(CoreWebView2Environment env)
        {
            _env = env;
            // _env is stored before these checks, so it is kept even when start-up is abandoned
            // here.
            if (_dead || IsDisposed || !IsHandleCreated) return;
            // The controller is created as a child of the control's current handle.
            env.CreateCoreWebView2ControllerAsync(Handle).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    var ex = t.Exception != null && t.Exception.InnerException != null ? t.Exception.InnerException : t.Exception;
                    Ui(() => Fail("WebView2 控制器创建失败：" + (ex == null ? "未知" : ex.Message)));
                    return;
                }
                var ctl = t.Result;
                Ui(() => OnControllerReady(ctl));
            });
        }

        /// <summary>
        /// 控制器就绪（UI 线程）。所有设置与事件处理都包 try/catch，绝不让异常冒出回调。
        /// </summary>
        private void OnControllerReady(CoreWebView2Controller ctl)
        {
            // If the host died or lost its handle while the controller was being created, the new
            // controller is closed rather than kept, so no stray browser window is left.
            if (_dead || IsDisposed || !IsHandleCreated) { try { ctl.Close(); } catch { } return; }
            _ctl = ctl;

            // 背景色与面板一致，页面加载前不闪白。
            try { _ctl.DefaultBackgroundColor = Color.FromArgb(255, 33, 40, 48); }
            catch { }

            // Bounds 用原始设备像素。
            try { _ctl.BoundsMode = CoreWebView2BoundsMode.UseRawPixels; } catch { }
            // 换显示器 / 改 DPI 时自动跟着调整缩放。
            try { _ctl.ShouldDetectMonitorScaleChanges = true; } catch { }
            // 不接受外部拖放。
            try { _ctl.AllowExternalDrop = false; } catch { }
            // Bounds are set before the controller is made visible, so it first appears at full
            // client size.
            SyncBounds();
            try { _ctl.IsVisible = true; } catch { }

            // From here IsReady is true and Navigate sends directly instead of parking the
            // address.
            _core = _ctl.CoreWebView2;
            CoreWebView2Settings s = _core.Settings;
            try { s.AreDefaultContextMenusEnabled = false; } catch { }          // 右键菜单一律不要
            try { s.IsStatusBarEnabled = false; } catch { }                      // 状态栏也不要
            try { s.AreBrowserAcceleratorKeysEnabled = false; } catch { }        // 不让 F5/Ctrl+F 之类的浏览器快捷键干扰
            try { s.IsZoomControlEnabled = false; } catch { }                    // 页面内原生缩放拿掉
            try { s.AreDefaultScriptDialogsEnabled = false; } catch { }          // 永远不要出 JS 原生弹窗（alert/confirm 会冻住 CAD）

            // https://lorvitor.local/* 直接映射到页面文件目录。
            try { _core.SetVirtualHostNameToFolderMapping(HostName, _webDir, CoreWebView2HostResourceAccessKind.Allow); }
            catch (Exception ex) { Fail("给三维图库页面挂本地地址失败（https://" + HostName + " → " + _webDir + "）：" + ex.Message); return; }

            try { _core.WebMessageReceived += OnPageMessage; } catch { }
            try
            {
                _core.NavigationStarting += (s2, e2) =>
                {
                    // Each new navigation resets the handshake, so SendToPage queues again until
                    // the new page posts "ready".
                    _pageReady = false;
                };
            }
            catch { }
            try
            {
                _core.NavigationCompleted += (s2, e2) =>
                {
                    try
                    {
                        // A null event argument is treated as success; a cancelled navigation is
                        // ignored, and only another explicit failure turns the whole control off.
                        if (e2 != null && !e2.IsSuccess)
                        {
                            if (e2.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                            CurrentUrl = null;
                            Fail("打开三维图库页面失败（" + SafeWebError(e2) + "）：https://lorvitor.local/Hw3DCards.html");
                            return;
                        }
                        // Navigated receives CurrentUrl, which Navigate recorded when the request
                        // was issued, not an address read back from the browser.
                        var h = Navigated; if (h != null) h(CurrentUrl);
                    }
                    catch { }
                };
            }
            catch { }

            // 环境就绪之前发过导航请求：就绪后补发上去。
            if (!string.IsNullOrEmpty(_pendingUrl)) { var u = _pendingUrl; _pendingUrl = null; Navigate(u); }
        }

        private static string SafeWebError(CoreWebView2NavigationCompletedEventArgs e)
        {
            // Gives the enum name of the web error status, or fixed text if reading the status
            // throws.
            try { return e.WebErrorStatus.ToString(); } catch { return "未知错误"; }
        }

        /// <summary>
        /// WebView2 控制器窗口铺满整个控件（宽高至少 1 像素）。
        /// </summary>
        private void SyncBounds()
        {
            try
            {
                if (_ctl == null) return;
                int w = ClientSize.Width, h = ClientSize.Height;
                // Example: a collapsed control with a 0×0 client area still gets 1×1 bounds, so
                // the controller never receives an empty rectangle.
                if (w < 1) w = 1; if (h < 1) h = 1;
                _ctl.Bounds = new Rectangle(0, 0, w, h);
            }
            catch { }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Every resize, including while hidden, keeps the browser filling the client area.
            SyncBounds();
        }

        /// <summary>导航到三维图库的卡片页面（已经在那儿就不重复导航）。</summary>
        public void NavigateLocal()
        {
            if (_dead) return;
            // The duplicate check applies only once the core exists; before that each call reaches
            // Navigate and overwrites the parked address.
            if (_core != null && CurrentUrl == "https://lorvitor.local/Hw3DCards.html") return;
            Navigate("https://lorvitor.local/Hw3DCards.html");
        }

        /// <summary>导航到某条记录的放大视图（已经在那儿就不重复导航）。</summary>
        public void NavigateZoom(int id)
        {
            if (_dead) return;
            // The zoom address comes from Hw3DWebFiles and is compared exactly with CurrentUrl.
            var target = Hw3DWebFiles.ZoomUrl(id);
            if (_core != null && CurrentUrl == target) return;
            Navigate(target);
        }

        private void Navigate(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            if (_dead) return;
            // CurrentUrl is set before the load completes, so duplicate checks treat the target as
            // current while it is still loading.
            CurrentUrl = url;
            if (_core == null)
            {
                // Only the latest parked address is kept, and EnsureEnvironment does nothing if
                // start-up is already under way.
                _pendingUrl = url; // 等环境就绪（_core 是 WebView2 就绪后设上去的）
                EnsureEnvironment();
                return;
            }
            // Only a synchronous exception here kills the host; failures that arrive later are
            // handled in NavigationCompleted.
            try { _core.Navigate(url); }
            catch (Exception ex) { Fail("导航失败：" + ex.Message); }
        }

        /// <summary>
        /// 隐藏 WebView（不释放底层环境 —— 切回来还得用）。
        /// </summary>
        public void Suspend()
        {
            // Only hides the controller; does nothing before the controller exists or after
            // Shutdown.
            try { if (_ctl != null) _ctl.IsVisible = false; } catch { }
        }

        public void Resume()
        {
            // Shows the controller again and re-applies its bounds to the current client size.
            try { if (_ctl != null) { _ctl.IsVisible = true; SyncBounds(); } } catch { }
        }

        /// <summary>
        /// 彻底关掉：关闭控制器并失活，之后不再生成 WebView。
        /// </summary>
        public void Shutdown()
        {
            // _dead is set first, so a controller that OnControllerReady receives later is closed
            // instead of kept, and SendToPage and the Navigate methods do nothing.
            _dead = true;
            try { if (_ctl != null) _ctl.Close(); } catch { }
            _core = null;
            _ctl = null;
            _env = null;
        }

        protected override void Dispose(bool disposing)
        {
            // Shutdown runs only on the disposing path, not from a finalizer.
            if (disposing) Shutdown();
            base.Dispose(disposing);
        }

        /// <summary>
        /// 页面发来消息（postMessage）的记录。
        /// </summary>
        public sealed class PageMessage
        {
            /// <summary>消息类型（例如 "ready"）。</summary>
            [JsonProperty("type")]
            public string Type { get; set; }

            /// <summary>消息携带的记录 id。</summary>
            [JsonProperty("id")]
            public int Id { get; set; }

            /// <summary>消息携带的数值。</summary>
            [JsonProperty("n")]
            public int N { get; set; }

            /// <summary>消息携带的成败标志。</summary>
            [JsonProperty("ok")]
            public bool Ok { get; set; }

            /// <summary>原因字段（失败原因等）。</summary>
            [JsonProperty("why")]
            public string Why { get; set; }

            /// <summary>标题字段。</summary>
            [JsonProperty("title")]
            public string Title { get; set; }

            /// <summary>细节字段。</summary>
            [JsonProperty("detail")]
            public string Detail { get; set; }

            /// <summary>第三个字符串字段。</summary>
            [JsonProperty("what")]
            public string What { get; set; }
        }
    }
}
