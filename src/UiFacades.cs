/*
 * The facades that Engine shares with its window. UiLabel and UiValue keep a value and call the
 * Action the window sets whenever it changes; ThumbBtn is plain data; ProbePanel, ProbeBtn and
 * ProbeScroll are read-only views over the window's own WPF elements, read live on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SD = System.Drawing;

namespace FendeTia;

/// <summary>A text the window shows; Changed runs on every set.</summary>
internal sealed class UiLabel
{
    private string text = "";
    public Action<string>? Changed;
    public string Text { get => text; set { text = value ?? ""; Changed?.Invoke(text); } }
}

/// <summary>A number the window shows (the caption size slider); Changed runs on every set.</summary>
internal sealed class UiValue
{
    private int value;
    public Action<int>? Changed;
    public int Value { get => value; set { this.value = value; Changed?.Invoke(value); } }
}

/// <summary>One template button of the sidebar grid.</summary>
internal sealed class ThumbBtn
{
    public int Index;
    public string Text = "", Tag = "";
    public SD.Bitmap? Image;
    public bool Selected, Visible, InGrid;
    public int Width, Height, X, Y;
}

/// <summary>Where an element of the window stands, in window pixels.</summary>
internal abstract class ProbeView
{
    protected readonly FrameworkElement El;
    protected ProbeView(FrameworkElement el) { El = el; }
    public int Width => (int)El.ActualWidth;
    public int Height => (int)El.ActualHeight;
    public int Left => Bounds.X;
    public bool Visible => El.IsVisible;
    public SD.Rectangle Bounds
    {
        get
        {
            var root = Window.GetWindow(El)?.Content as Visual;
            var p = root != null && El.IsVisible ? El.TransformToAncestor(root).Transform(new Point(0, 0)) : new Point(0, 0);
            return new SD.Rectangle((int)p.X, (int)p.Y, Width, Height);
        }
    }
}

/// <summary>A panel of the window and the buttons inside it.</summary>
internal sealed class ProbePanel : ProbeView
{
    public ProbePanel(FrameworkElement el) : base(el) { }
    public IEnumerable<ProbeBtn> Controls => Buttons(El).Select(b => new ProbeBtn(b)).ToList();

    private static IEnumerable<Button> Buttons(DependencyObject d)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var c = VisualTreeHelper.GetChild(d, i);
            if (c is Button b) yield return b;
            else foreach (var x in Buttons(c)) yield return x;
        }
    }
}

/// <summary>A button of the window.</summary>
internal sealed class ProbeBtn : ProbeView
{
    public ProbeBtn(Button b) : base(b) { }
    public string Text => ((Button)El).Content as string ?? "";
    public double FontSize => ((Button)El).FontSize;
}

/// <summary>A ScrollViewer, read as WinForms reads a scrolling panel.</summary>
internal sealed class ProbeScroll : ProbeView
{
    private ScrollViewer Sv => (ScrollViewer)El;
    public ProbeScroll(ScrollViewer sv) : base(sv) { }
    public SD.Size ClientSize => new((int)Sv.ViewportWidth, (int)Sv.ViewportHeight);
    public SD.Point AutoScrollPosition => new(-(int)Sv.HorizontalOffset, -(int)Sv.VerticalOffset);
    public int VerticalScrollValue => (int)Sv.VerticalOffset;
    public int VerticalScrollMaximum => (int)Sv.ScrollableHeight;
    public SD.Size AutoScrollMinSize => new((int)Sv.ExtentWidth, (int)Sv.ExtentHeight);
}
