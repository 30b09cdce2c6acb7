/*
 * The main window: the joints between Engine and the WPF thread that every job needs, the
 * activation screen, and the editor (template sidebar, layered preview, bottom controls), all in
 * code. Engine draws everything; the window shows its bitmaps and sets its fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using SD = System.Drawing;
using SDI = System.Drawing.Imaging;

namespace FendeTia;

/// <summary>
/// The main window builds two screens in code: an activation page, and an editor with a template
/// sidebar, a layered preview and bottom controls. It plugs its UI-thread handlers into Engine's
/// delegate fields. Engine calls those from any thread, and Ui or the Dispatcher carries them onto
/// the window's thread. Once the editor is shown, OnRender runs on every WPF frame. It reads
/// Engine's state and converts the GDI+ bitmaps that Engine produces into WriteableBitmaps for
/// three stacked layers, redoing each only when its source changes. Mouse, slider and button
/// handlers write straight into Engine's fields and mark the text layer dirty so the next frame
/// redraws it.
/// </summary>
internal sealed class MainWindow : Window
{
    private readonly Engine engine;
    /// <summary>
    /// The brushes are frozen by B, so the static instances can be shared by every element and read
    /// from any thread.
    /// </summary>
    private static readonly SolidColorBrush BgB = B(Engine.Bg), CardB = B(Engine.Card), PinkB = B(Engine.Pink), TextB = B(Engine.PinkText);
    /// <summary>
    /// This table is matched by index with ColorNames: entry i is the colour that the button
    /// labelled ColorNames[i] sets.
    /// </summary>
    private static readonly SD.Color[] TextColors =
    {
        SD.Color.FromArgb(255, 233, 168), SD.Color.White, Engine.Pink, SD.Color.FromArgb(255, 90, 90),
        SD.Color.FromArgb(120, 200, 255), SD.Color.FromArgb(40, 30, 50),
    };
    private static readonly string[] ColorNames = { "米金", "白", "粉", "红", "蓝", "黑" };

    private readonly Grid activate = new(), editor = new();
    // 侧栏
    private readonly DockPanel sidebar = new() { Width = 350, Background = CardB };
    private readonly Button[] tabs = new Button[3];
    private readonly StackPanel tabRow = Row();
    private readonly ScrollViewer sideSv = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly WrapPanel grid = new();
    private readonly List<Button> thumbs = new();
    private readonly List<Image> thumbImgs = new();
    private readonly List<SD.Bitmap?> thumbSrc = new();
    // 预览：照片层（圆形裁剪）、框层、文字层
    private readonly Grid host = new() { Background = Brushes.Transparent, ClipToBounds = true };
    private readonly Canvas canvas = new(), photoLayer = new();
    private readonly Image photoImg = new() { Stretch = Stretch.Fill }, frameImg = new() { Stretch = Stretch.Fill }, textImg = new() { Stretch = Stretch.Fill };
    private SD.Bitmap? shownPhoto, textBmp;
    private string poseKey = "";
    private int shownTpl = -1;
    /// <summary>
    /// textDirty starts true, so the first rendered frame draws the caption. pacing records whether
    /// OnRender is attached to CompositionTarget.Rendering, so it is never attached twice.
    /// </summary>
    private bool textDirty = true, pacing;
    private Point? dragFrom;
    private readonly DispatcherTimer resizeTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    // 底部控件
    private readonly StackPanel crow = new() { Orientation = Orientation.Horizontal }, frow = new() { Orientation = Orientation.Horizontal };
    private readonly CheckBox withPhoto = new() { Content = "带照片导出", IsChecked = true, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly ProgressBar updBar = new() { Width = 120, Height = 10, Maximum = 1, Visibility = Visibility.Collapsed, Foreground = PinkB, Margin = new Thickness(4, 0, 4, 0) };
    private readonly TextBlock updTxt = new() { VerticalAlignment = VerticalAlignment.Center };

    public MainWindow(Engine engine)
    {
        this.engine = engine;
        Title = "dh头像框";
        Width = 1280;
        Height = 820;
        Background = BgB;
        Foreground = TextB;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        var btnStyle = new Style(typeof(Button));
        btnStyle.Setters.Add(new Setter(BackgroundProperty, BgB));
        btnStyle.Setters.Add(new Setter(ForegroundProperty, TextB));
        btnStyle.Setters.Add(new Setter(BorderBrushProperty, CardB));
        btnStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(10, 4, 10, 4)));
        btnStyle.Setters.Add(new Setter(MarginProperty, new Thickness(3)));
        Resources.Add(typeof(Button), btnStyle);

        BuildActivate();
        BuildEditor();
        Content = new Grid { Children = { activate, editor } };

        // Unlike Ui, this always queues the action, even when called on the UI thread, and it
        // reports success unconditionally.
        engine.PostToUiFunc = a => { Dispatcher.BeginInvoke(a); return true; };
        engine.EditorVisibilityChanged = ed => Ui(() =>
        {
            editor.Visibility = ed ? Visibility.Visible : Visibility.Collapsed;
            activate.Visibility = ed ? Visibility.Collapsed : Visibility.Visible;
            if (ed) engine.StartPacing();
        });
        engine.StartPacingFunc = () => Ui(() =>
        {
            if (pacing) return;
            pacing = true;
            CompositionTarget.Rendering += OnRender;   // 每个显示帧一次
        });
        engine.InvalidatePreview = () => Ui(() => { poseKey = ""; textDirty = true; });
        // The chained assignment gives all four Engine hooks the same delegate, so any of them
        // triggers a full sidebar refresh.
        engine.ThumbsChanged = engine.GroupChanged = engine.TemplateChanged = engine.RefreshSidebarFunc = () => Ui(RefreshGrid);
        engine.ScrollTemplatesTopFunc = () => Ui(() => { sideSv.ScrollToTop(); sideSv.UpdateLayout(); });
        engine.ScrollTemplatesBottomFunc = () => Ui(() => { sideSv.ScrollToBottom(); sideSv.UpdateLayout(); });
        engine.SetWindowSizeFunc = (w, h) => Ui(() => { Width = w; Height = h; });
        engine.MaximizeFunc = () => Ui(() => WindowState = WindowState.Maximized);
        // An index of 0 yields the width, and any other index yields the height. This reads
        // ActualWidth and ActualHeight directly, without marshalling through Ui.
        engine.FormSizeFunc = i => i == 0 ? (int)ActualWidth : (int)ActualHeight;
        engine.ExitAppFunc = () => Ui(Close);

        // This debounces resizing. Each SizeChanged restarts the 300 ms timer, so engine.resizing
        // stays true until 300 ms pass without a further size change.
        SizeChanged += (s, e) => { engine.resizing = true; resizeTimer.Stop(); resizeTimer.Start(); };
        resizeTimer.Tick += (s, e) => { resizeTimer.Stop(); engine.resizing = false; };
        DpiChanged += (s, e) => engine.PreviewZoom = e.NewDpi.DpiScaleX;
        SourceInitialized += (s, e) =>
        {
            // M11 of the device transform is the DIP-to-pixel scale, for example 1.5 at 144 DPI.
            // It falls back to 1 when no presentation source exists yet.
            engine.PreviewZoom = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            var dc = GetDC(IntPtr.Zero);
            var hz = GetDeviceCaps(dc, 116);   // VREFRESH
            ReleaseDC(IntPtr.Zero, dc);
            // GetDeviceCaps reports 0 or 1 for the hardware's default refresh rate. Those values
            // are ignored, so Engine keeps its own figure.
            if (hz > 1) engine.DisplayRefreshHz = hz;
            engine.uiHandleCreated = true;
            // Start runs only after the window handle exists and the zoom and refresh rate are
            // set, so Engine begins with them known.
            engine.Start();
        };
        ContentRendered += (s, e) =>
        {
            // ContentRendered can fire again when Content changes. The uiVisible flag lets the
            // probes start only once.
            if (engine.uiVisible) return;
            engine.uiVisible = true;
            engine.StartProbes();
        };
        Closed += (s, e) =>
        {
            // Detaching from the static Rendering event stops OnRender from running after the
            // window is closed.
            if (pacing) CompositionTarget.Rendering -= OnRender;
            engine.uiDisposed = true;
            engine.Shutdown();
        };
    }

    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(IntPtr dc, int index);

    /// <summary>Runs a on the window's thread: at once when already there, else queued.</summary>
    private void Ui(Action a)
    {
        if (Dispatcher.CheckAccess()) a();
        else Dispatcher.BeginInvoke(a);
    }

    private static SolidColorBrush B(SD.Color c)
    {
        var b = new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Copies a GDI+ bitmap into img's WriteableBitmap, made anew only when the size changes
    /// (GDI+ keeps straight alpha, hence Bgra32).
    /// </summary>
    private static void Show(Image img, SD.Bitmap? b)
    {
        if (b == null) { img.Source = null; return; }
        // The WriteableBitmap is kept across calls and replaced only when the pixel size differs.
        // The steady case is therefore one pixel copy and no allocation.
        if (img.Source is not WriteableBitmap wb || wb.PixelWidth != b.Width || wb.PixelHeight != b.Height)
            img.Source = wb = new WriteableBitmap(b.Width, b.Height, 96, 96, PixelFormats.Bgra32, null);
        // LockBits in Format32bppArgb lays pixels out in memory as B, G, R, A, which matches
        // Bgra32. For a 200×100 bitmap the stride is 800 and WritePixels copies 80,000 bytes.
        var d = b.LockBits(new SD.Rectangle(0, 0, b.Width, b.Height), SDI.ImageLockMode.ReadOnly, SDI.PixelFormat.Format32bppArgb);
        try { wb.WritePixels(new Int32Rect(0, 0, b.Width, b.Height), d.Scan0, d.Stride * b.Height, d.Stride); }
        finally { b.UnlockBits(d); }
    }

    private static Button Btn(string text, Action click)
    {
        var b = new Button { Content = text };
        b.Click += (s, e) => click();
        return b;
    }

    /// <summary>A TextBlock that shows l and follows it from any thread.</summary>
    private TextBlock Bind(UiLabel l)
    {
        var tb = new TextBlock { Text = l.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 2, 4, 2), TextWrapping = TextWrapping.Wrap };
        // This overwrites l.Changed, so only the last TextBlock bound to a label follows it.
        l.Changed = s => Ui(() => tb.Text = s);
        return tb;
    }

    private static TextBlock Txt(string s) => new() { Text = s, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) };

    private static StackPanel Row(params UIElement[] els)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 2, 4, 2) };
        foreach (var el in els) p.Children.Add(el);
        return p;
    }

    /// <summary>Marks button sel of a row with the accent border.</summary>
    private static void Mark(Panel row, int sel)
    {
        for (var i = 0; i < row.Children.Count; i++)
        {
            // Every child is cast to Button, so the rows passed here (tabRow, crow, frow) must
            // hold nothing but buttons.
            var b = (Button)row.Children[i];
            b.BorderBrush = i == sel ? PinkB : CardB;
            b.BorderThickness = new Thickness(i == sel ? 2 : 1);
        }
    }

    // ── 激活页 ────────────────────────────────────────────────────────────────
    private void BuildActivate()
    {
        var p = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Background = CardB };
        p.Children.Add(new TextBlock { Text = "dh头像框", FontSize = 28, Foreground = PinkB, Margin = new Thickness(40, 30, 40, 10), HorizontalAlignment = HorizontalAlignment.Center });
        var st = Bind(engine.actStatus);
        st.Margin = new Thickness(40, 10, 40, 10);
        st.HorizontalAlignment = HorizontalAlignment.Center;
        p.Children.Add(st);
        var retry = Btn("重试恢复授权", () => engine.RestoreAsync(true));
        retry.Margin = new Thickness(40, 10, 40, 30);
        p.Children.Add(retry);
        activate.Children.Add(p);
        // The editor starts collapsed and the activation page visible, until Engine calls
        // EditorVisibilityChanged.
        editor.Visibility = Visibility.Collapsed;
    }

    // ── 编辑页 ────────────────────────────────────────────────────────────────
    private void BuildEditor()
    {
        // 侧栏：分组页签、分组标题、模板格子
        string[] names = { "圆形模板", "横向古风", "横向横幅" };
        for (var g = 0; g < 3; g++)
        {
            // gi copies the loop variable, so each tab's lambda keeps its own group number rather
            // than the final value of g.
            var gi = g;
            tabs[g] = Btn(names[g], () =>
            {
                engine.groupSel = gi;
                engine.EnsureThumbs();
                engine.ApplyGroup();
                sideSv.ScrollToTop();
            });
            tabRow.Children.Add(tabs[g]);
        }
        DockPanel.SetDock(tabRow, Dock.Top);
        sidebar.Children.Add(tabRow);
        engine.groupLbl = new UiLabel();
        var gl = Bind(engine.groupLbl);
        DockPanel.SetDock(gl, Dock.Top);
        sidebar.Children.Add(gl);
        // One WPF button is made per engine ThumbBtn, in the same order. RefreshGrid and
        // PlaceThumbs pair thumbs[i] with engine.thumbBtns[i] by index. thumbSrc starts null, so
        // the first non-null image is always converted.
        foreach (var tb in engine.thumbBtns)
        {
            var img = new Image { Width = 84, Height = 66 };
            var sp = new StackPanel { Children = { img, new TextBlock { Text = tb.Text, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center } } };
            var idx = tb.Index;
            var b = new Button { Content = sp, Width = 100, Padding = new Thickness(2), BorderThickness = new Thickness(2) };
            b.Click += (s, e) => engine.LoadTemplate(idx);
            thumbs.Add(b);
            thumbImgs.Add(img);
            thumbSrc.Add(null);
            grid.Children.Add(b);
        }
        // LayoutUpdated fires after every layout pass in the window, not just the grid's.
        // PlaceThumbs therefore keeps the recorded positions current after scrolling, resizing or
        // a group switch.
        grid.LayoutUpdated += (s, e) => PlaceThumbs();
        sideSv.Content = grid;
        sidebar.Children.Add(sideSv);
        engine.sideTlp = new ProbePanel(sidebar);
        engine.sideScrollP = new ProbeScroll(sideSv);
        engine.thumbGrid = new ProbePanel(grid);

        // 预览
        photoLayer.Children.Add(photoImg);
        canvas.Children.Add(photoLayer);
        canvas.Children.Add(frameImg);
        canvas.Children.Add(textImg);
        // OnRender sizes the canvas to the template's W×H, and the Viewbox scales it uniformly.
        // Canvas coordinates are therefore template pixels whatever the window size.
        host.Children.Add(new Viewbox { Child = canvas, Stretch = Stretch.Uniform });
        engine.fpsLbl = new UiLabel();
        var fps = Bind(engine.fpsLbl);
        fps.HorizontalAlignment = HorizontalAlignment.Right;
        fps.VerticalAlignment = VerticalAlignment.Top;
        host.Children.Add(fps);
        // 拖动移照片（画布坐标即模板坐标），滚轮缩放；照片层每帧按 zoom/ox/oy 摆放
        host.MouseLeftButtonDown += (s, e) => { dragFrom = e.GetPosition(canvas); host.CaptureMouse(); };
        host.MouseLeftButtonUp += (s, e) => { dragFrom = null; host.ReleaseMouseCapture(); };
        host.MouseMove += (s, e) =>
        {
            if (dragFrom is not Point from) return;
            var p = e.GetPosition(canvas);
            engine.ox += (float)(p.X - from.X);
            engine.oy += (float)(p.Y - from.Y);
            // Moving the anchor to the current point makes each move add only its own increment to
            // ox and oy.
            dragFrom = p;
        };
        // Each wheel notch multiplies zoom by 1.1 or divides it by 1.1, clamped to 0.3–5. For
        // example, 4.8 × 1.1 = 5.28 becomes 5.
        host.MouseWheel += (s, e) => engine.zoom = Math.Max(0.3f, Math.Min(5f, engine.zoom * (e.Delta > 0 ? 1.1f : 1 / 1.1f)));

        // 底部控件
        var caption = new TextBox { Text = engine.ribbonText, Width = 220, Background = BgB, Foreground = TextB, CaretBrush = TextB, VerticalContentAlignment = VerticalAlignment.Center };
        // Engine reads ribbonText when drawing, and textDirty makes the next frame redraw the text
        // layer.
        caption.TextChanged += (s, e) => { engine.ribbonText = caption.Text; textDirty = true; };
        var webmBtn = Btn("导出WebM", () => engine.ExportVideoWebM(withPhoto.IsChecked == true));
        engine.ExportBtnChanged = s => Ui(() => webmBtn.Content = s);
        for (var i = 0; i < TextColors.Length; i++)
        {
            // The tuple copies the colour and index per iteration, for the same capture reason as
            // gi above.
            var (c, ci) = (TextColors[i], i);
            var b = Btn(ColorNames[i], () => { engine.textColor = c; Mark(crow, ci); textDirty = true; });
            b.Background = B(c);
            // Dark swatches get a white label. For example, the last colour sums to 40 + 30 + 50 =
            // 120, below 150, so it is labelled white. The others use the background colour.
            b.Foreground = c.R + c.G + c.B < 150 ? Brushes.White : BgB;
            b.Width = 44;
            crow.Children.Add(b);
        }
        // The first colour is marked at start, whatever engine.textColor holds.
        Mark(crow, 0);
        for (var i = 0; i < Engine.FontNames.Length; i++)
        {
            var fi = i;
            frow.Children.Add(Btn(Engine.FontNames[i], () => { engine.textFont = fi; Mark(frow, fi); textDirty = true; }));
        }
        Mark(frow, engine.textFont);
        // Snapping with TickFrequency 1 keeps the size a whole number from 30 to 200. That is why
        // the int cast for tsBar loses nothing.
        var sizeBar = new Slider { Minimum = 30, Maximum = 200, Width = 180, IsSnapToTickEnabled = true, TickFrequency = 1, Value = engine.textSize, VerticalAlignment = VerticalAlignment.Center };
        // Setting tsBar echoes back through tsBar.Changed to sizeBar.Value. The value is the same,
        // so ValueChanged does not fire again and no loop forms.
        sizeBar.ValueChanged += (s, e) => { engine.textSize = (float)sizeBar.Value; engine.tsBar.Value = (int)sizeBar.Value; textDirty = true; };
        engine.tsBar.Changed = v => Ui(() => sizeBar.Value = v);
        var dyBar = new Slider { Minimum = -200, Maximum = 200, Width = 180, IsSnapToTickEnabled = true, TickFrequency = 1, Value = engine.textDy, VerticalAlignment = VerticalAlignment.Center };
        dyBar.ValueChanged += (s, e) => { engine.textDy = (float)dyBar.Value; textDirty = true; };
        engine.UpdateProgress = (f, s) => Ui(() =>
        {
            // The bar shows only for fractions in [0, 1). A negative value or 1 hides it, so 0.4
            // shows the bar and 1.0 hides it.
            updBar.Visibility = f >= 0 && f < 1 ? Visibility.Visible : Visibility.Collapsed;
            updBar.Value = f;
            updTxt.Text = s;
        });

        var bottom = new StackPanel { Background = CardB };
        bottom.Children.Add(Row(Btn("换照片", PickPhoto), Txt("文字"), caption, withPhoto,
            Btn("导出PNG", () => engine.Export(withPhoto.IsChecked == true)), webmBtn));
        bottom.Children.Add(Row(Txt("颜色"), crow, Txt("字体"), frow));
        bottom.Children.Add(Row(Txt("字号"), sizeBar, Txt("高度"), dyBar));
        bottom.Children.Add(Row(Bind(engine.status)));
        bottom.Children.Add(Row(Txt("WebM 保存到：" + Engine.VideoDirDisplay()), Btn("检查更新", () => engine.CheckUpdate(true)), updBar, updTxt,
            Btn("退出授权", engine.Logout), Txt("v" + Engine.VersionName)));
        engine.bottomCtl = new ProbePanel(bottom);
        engine.crowPanel = new ProbePanel(crow);
        engine.frowPanel = new ProbePanel(frow);

        // The first row takes all remaining height for the preview, and the auto row fits the
        // bottom controls.
        var right = new Grid { RowDefinitions = { new RowDefinition(), new RowDefinition { Height = GridLength.Auto } } };
        Grid.SetRow(bottom, 1);
        right.Children.Add(host);
        right.Children.Add(bottom);
        editor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        editor.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(right, 1);
        editor.Children.Add(sidebar);
        editor.Children.Add(right);
        // This first refresh applies group visibility and selection borders before Engine calls
        // any hook.
        RefreshGrid();
    }

    private void PickPhoto()
    {
        var ofd = new OpenFileDialog { Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        // ShowDialog returns a nullable bool. Cancelling or closing the dialog leaves the photo
        // and offsets unchanged.
        if (ofd.ShowDialog(this) != true) return;
        // If the file can't be read as a bitmap, the old photo, zoom and offsets stay, and the
        // error goes to the status line.
        try { engine.photo = new SD.Bitmap(ofd.FileName); }
        catch (Exception ex) { engine.SetStatus("照片读取失败：" + ex.Message); return; }
        // A new photo starts centred at its natural cover scale.
        engine.zoom = 1f;
        engine.ox = engine.oy = 0f;
    }

    // ── 侧栏 ──────────────────────────────────────────────────────────────────
    /// <summary>Shows the chosen group's buttons with their images and selection, and records the tabs in ProbeButtons.</summary>
    private void RefreshGrid()
    {
        for (var i = 0; i < thumbs.Count; i++)
        {
            var tb = engine.thumbBtns[i];
            // A button is shown only when its template's group is the selected one, so switching
            // tabs filters the grid without rebuilding it.
            thumbs[i].Visibility = Engine.GroupOfPub(Engine.Tpls[tb.Index]) == engine.groupSel ? Visibility.Visible : Visibility.Collapsed;
            thumbs[i].BorderBrush = tb.Selected ? PinkB : CardB;
            // The conversion is skipped while the ThumbBtn still holds the same bitmap instance
            // that was last shown, so a refresh costs nothing for unchanged images.
            if (ReferenceEquals(tb.Image, thumbSrc[i])) continue;
            thumbSrc[i] = tb.Image;
            Show(thumbImgs[i], tb.Image);
        }
        Mark(tabRow, engine.groupSel);
        engine.ProbeButtons.Clear();
        foreach (var b in tabs)
        {
            // Tabs that are not visible report position (0, 0), because TranslatePoint needs the
            // element laid out in the tree.
            var p = b.IsVisible ? b.TranslatePoint(new Point(0, 0), sidebar) : new Point(0, 0);
            engine.ProbeButtons.Add(((string)b.Content, b.IsVisible, b.IsEnabled, (int)p.X, (int)p.Y));
        }
    }

    /// <summary>Keeps each ThumbBtn's place in the scroll content as laid out.</summary>
    private void PlaceThumbs()
    {
        for (var i = 0; i < thumbs.Count; i++)
        {
            var tb = engine.thumbBtns[i];
            var b = thumbs[i];
            // InGrid follows only the button's own Visibility, which is the group filter. Visible
            // also reflects its ancestors, so it is false, for instance, while the editor is
            // collapsed.
            tb.InGrid = b.Visibility == Visibility.Visible;
            tb.Visible = b.IsVisible;
            if (!tb.Visible) continue;
            var p = b.TranslatePoint(new Point(0, 0), grid);
            tb.X = (int)p.X;
            tb.Y = (int)p.Y;
            tb.Width = (int)b.ActualWidth;
            tb.Height = (int)b.ActualHeight;
        }
    }

    // ── 预览：每个显示帧 ──────────────────────────────────────────────────────
    private void OnRender(object? sender, EventArgs e)
    {
        // Nothing is drawn while the editor is hidden or the window is minimised. painting
        // brackets only the frames actually drawn, and FpsTick counts only those frames.
        if (!engine.editorVisible || WindowState == WindowState.Minimized) return;
        engine.painting = true;
        var t = Engine.Tpls[engine.tpl];
        // On a template change, all layers are resized to the template. The photo is clipped to a
        // circle 6 pixels wider than PhotoR, and the caption is redrawn.
        if (shownTpl != engine.tpl)
        {
            shownTpl = engine.tpl;
            foreach (var el in new FrameworkElement[] { canvas, photoLayer, frameImg, textImg }) { el.Width = t.W; el.Height = t.H; }
            photoLayer.Clip = new EllipseGeometry(new Point(t.PhotoCx, t.PhotoCy), t.PhotoR + 6, t.PhotoR + 6);
            textDirty = true;
        }
        // The Viewbox scale is the smaller of the two ratios. For example, a 600×400 template in a
        // 900×900 host gives min(1.5, 2.25) = 1.5, so the width is 900 DIP.
        engine.PreviewDisplayWidthPx = t.W * Math.Min(host.ActualWidth / t.W, host.ActualHeight / t.H);   // DIP；乘 PreviewZoom 即设备像素

        // 照片层：与 PhotoScaled 同尺寸、同位置
        var p = engine.PhotoCloneForLayer();
        // This compares by reference, so the pixel copy happens only when Engine hands over a
        // different bitmap.
        if (!ReferenceEquals(p, shownPhoto))
        {
            shownPhoto = p;
            Show(photoImg, p);
        }
        if (p != null)
        {
            // f scales the photo so its shorter side just covers the clip circle's diameter, then
            // applies zoom. With PhotoR 94 the diameter is 200, so a 400×300 photo gets about
            // 0.667 and shows near 267×200.
            var f = Math.Max(2f * (t.PhotoR + 6) / p.Width, 2f * (t.PhotoR + 6) / p.Height) * engine.zoom;
            double w = Math.Max(2, (int)Math.Ceiling(p.Width * f)), h = Math.Max(2, (int)Math.Ceiling(p.Height * f));
            photoImg.Width = w;
            photoImg.Height = h;
            // The photo is centred on the template's photo centre, then shifted by the drag
            // offsets.
            Canvas.SetLeft(photoImg, t.PhotoCx - w / 2 + engine.ox);
            Canvas.SetTop(photoImg, t.PhotoCy - h / 2 + engine.oy);
        }

        // 框层：只有换了画面才转换
        var fb = engine.PreviewPoseBitmap(out var key);
        // Engine's key identifies the frame pose, so the frame bitmap is converted only when the
        // key changes.
        if (key != poseKey)
        {
            poseKey = key;
            Show(frameImg, fb);
        }

        // 文字层：横幅动画字每帧重画，其余只在改动后重画
        if (textDirty || engine.HasTextAnim)
        {
            textDirty = false;
            // The text bitmap is reused at template size, and the old one is disposed when the
            // size changes.
            if (textBmp == null || textBmp.Width != t.W || textBmp.Height != t.H)
            {
                textBmp?.Dispose();
                textBmp = new SD.Bitmap(t.W, t.H, SDI.PixelFormat.Format32bppArgb);
            }
            using (var g = SD.Graphics.FromImage(textBmp))
            {
                g.Clear(SD.Color.Transparent);
                g.SmoothingMode = SD.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = SD.Text.TextRenderingHint.AntiAlias;
                // The layer is cleared to transparent, and onlyText draws just the caption. The
                // frame and photo come from the other two layers.
                engine.DrawInto(g, false, null, -1, false, onlyText: true);
            }
            Show(textImg, textBmp);
        }
        engine.painting = false;
        engine.FpsTick();
    }
}
