using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Shapes;

namespace SomedayDesk;

/// <summary>Borderless, non-activating, mouse-transparent copy of the widget that
/// follows the cursor while dragging.</summary>
internal sealed class DragGhost : Window
{
  private readonly double width;
  private readonly double height;
  /// <summary>Logical-px padding around the widget inside the window so the edit
  /// border (padding −12 + stroke) isn't clipped at the window edge by the copy's
  /// fixed pixel size. The cursor stays anchored on the widget itself.</summary>
  private const double Bleed = 16;

  private DragGhost(FrameworkElement copy, double width, double height, bool stretch = true)
  {
    this.width = width;
    this.height = height;
    WindowStyle = WindowStyle.None;
    AllowsTransparency = true;
    Background = Brushes.Transparent;
    ShowInTaskbar = false;
    ShowActivated = false;
    Topmost = true;
    ResizeMode = ResizeMode.NoResize;
    IsHitTestVisible = false;
    Width = width + Bleed * 2;
    Height = height + Bleed * 2;
    copy.Width = width;
    copy.Height = height;
    // A Viewbox scales the inner widget rather than resizing it, so hover scale
    // (bigger tile) and breathe (scale >1) both scale what's visible instead of
    // being clipped by the fixed-size ghost window.
    Content = new Viewbox { Stretch = stretch ? Stretch.Fill : Stretch.Uniform, Child = new Border { Child = copy, Padding = new Thickness(Bleed), Width = Width, Height = Height } };
    WindowStartupLocation = WindowStartupLocation.Manual;
    // Start it parked offscreen so nothing shows until the first position lands.
    Left = Top = -32000;
    // The extended style needs a real HWND, which first exists at SourceInitialized.
    SourceInitialized += (_, _) =>
    {
      var hwnd = new WindowInteropHelper(this).Handle;
      Native.AddExStyle(hwnd, 0x08000020L); // WS_EX_NOACTIVATE | WS_EX_TRANSPARENT: never steals focus while dragging; the mouse passes through
    };
  }

  public static DragGhost Of(Widget widget, BoardWindow window, FrameworkElement dragged)
  {
    // Sized from the dragged element's rendered size so the ghost matches what was picked up.
    var ghost = new DragGhost(new WidgetView(widget, window, false), dragged.ActualWidth, dragged.ActualHeight);
    ghost.Show();
    return ghost;
  }

  /// <summary>A live, accent-dashed preview of the bin the payload would collapse
  /// into if the drop committed here. Built from <see cref="Comb"/> so its size
  /// matches the real bin.</summary>
  public static DragGhost Glow()
  {
    var accent = Color.FromRgb(0xF3, 0xD2, 0x7A);
    var path = new Path { Data = Comb.Card(2) };
    path.Fill = new SolidColorBrush(Color.FromArgb(90, 255, 244, 214));
    path.Stroke = new SolidColorBrush(accent);
    path.StrokeThickness = 3;
    path.StrokeDashArray = [3, 2];
    path.Effect = new DropShadowEffect { Color = accent, BlurRadius = 12, ShadowDepth = 0, Opacity = 0.9 };
    var card = new Grid();
    card.Children.Add(path);
    var ghost = new DragGhost(card, Comb.Width, Comb.Height);
    ghost.Show();
    return ghost;
  }

  public void MoveTo(int x, int y)
  {
    var monitor = Native.Monitors().FirstOrDefault(m => m.Item2.rcMonitor.Contains(x, y)).Item1;
    // Not on any monitor and parked offscreen — don't inflate the
    // off-screen coordinates into a giant window.
    if (monitor == IntPtr.Zero && x <= -32000)
    {
      // SWP_NOSIZE keeps the current size while only the position moves.
      Native.SetWindowPos(new WindowInteropHelper(this).Handle, Native.HWND_TOPMOST, x, y, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
      return;
    }
    // A point off every monitor but not parked falls back to a scale of 1.0.
    var scale = monitor == IntPtr.Zero ? 1.0 : Native.Scale(monitor);
    var pad = (int)Math.Round(Bleed * scale);
    // Window size is the logical widget size times monitor scale plus bleed on both sides, e.g.
    // width 200 at 1.5 scale gives 300 + 24 * 2 = 348 device px.
    var w = (int)Math.Round(width * scale) + pad * 2;
    var h = (int)Math.Round(height * scale) + pad * 2;
    // Shift by pad so the widget itself, not the bleed, lands at (x, y).
    Native.SetWindowPos(new WindowInteropHelper(this).Handle, Native.HWND_TOPMOST, x - pad, y - pad, w, h,
        Native.SWP_NOACTIVATE);
  }
}
