/*
 * Covers a target native window with a borderless, almost transparent WPF window and runs an
 * interactive shape pick on it. OverlayWindow sizes itself over the target in device-independent
 * units, puts caller content under a hint banner, and closes once when it loses activation.
 * PickModeHandler holds the state shared by the pick modes: fill colours, Shift-to-invert, the
 * lock set by the first click, and the hint text. PickingOverlayWindow connects a handler's mouse
 * and key methods to its events and gives it the close and hint callbacks. The static Pick methods
 * show the overlay modally, then read the handler's result in physical pixels or throw if the pick
 * did not complete.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices.ComTypes;
using System.Numerics;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Shapes;
using Point = System.Windows.Point;
using Line = System.Windows.Shapes.Line;
using Rectangle = System.Windows.Shapes.Rectangle;
using MessageBox = System.Windows.MessageBox;

namespace GarriVik
{
    public class OverlayWindow : Window
    {
        /// <summary>
        /// overlayRoot is the window's real content; contentHost and hintBanner are added to it in
        /// that order, so the banner is drawn above the hosted content.
        /// </summary>
        Grid overlayRoot;
        ContentControl contentHost;
        HintBanner hintBanner;



        /// <summary>
        /// The target window's DPI divided by 96; for example, 144 dpi gives 1.5. It converts
        /// physical pixels to WPF units here and, through a handler's Scale, back again.
        /// </summary>
        public double DpiScale;
        /// <summary>
        /// Set by the first SafeClose call so that later calls do nothing.
        /// </summary>
        bool isClosing;

        /// <summary>
        /// Hides Window.Content so callers replace only the hosted content and leave the root grid
        /// and hint banner in place.
        /// </summary>
        public new object Content
        {
            get => contentHost.Content;
            set => contentHost.Content = value;
        }

        public string HintText 
        {
            get => hintBanner.Text;
            set => hintBanner.Text = value;
        }

        public OverlayWindow(IntPtr target)
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            // Alpha is 1 rather than 0 because with AllowsTransparency, fully transparent pixels
            // do not receive mouse input; this keeps the whole overlay clickable while it stays
            // practically invisible.
            Background = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255));
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            ShowInTaskbar = false;


            double dpi = WindowsInterop.GetDpiForWindow(target);
            DpiScale = dpi / 96;

            // grid container
            overlayRoot = new Grid();
            contentHost = new ContentControl();

            hintBanner = new HintBanner();

            overlayRoot.Children.Add(contentHost);
            overlayRoot.Children.Add(hintBanner);

            base.Content = overlayRoot;

            // Making the target the owner keeps the overlay above it; the helper object itself is
            // not kept.
            new WindowInteropHelper(this) { Owner = target };

            // Positioning waits for Loaded and uses the target's rectangle at that moment.
            Loaded += (s, e) => PlaceOverParent(target);

            // Clicking away from the overlay ends the pick; Completed keeps whatever the handler
            // last set, so an unfinished pick reads as cancelled.
            Deactivated += (s, e) => SafeClose();
        }
       
        /// <summary>
        /// Close can be reached twice, for example from a handler and then from Deactivated as the
        /// closing window loses focus; the flag lets only the first call through.
        /// </summary>
        public void SafeClose()
        {
            if (isClosing) return;
            isClosing = true;
            Close();
        }
        void PlaceOverParent(IntPtr targetHandle)
        {
            // If the rectangle cannot be read, the window keeps its default position and size.
            // GetWindowRect reports physical pixels, so each value is divided by DpiScale; at 1.5,
            // a left edge of 300 px becomes 200 units.
            if (!WindowsInterop.GetWindowRect(targetHandle, out WindowsInterop.Rect r)) return;
            Left = r.Left / DpiScale;
            Top = r.Top / DpiScale;
            Width = (r.Right - r.Left) / DpiScale;
            Height = (r.Bottom - r.Top) / DpiScale;
        }


        internal class WindowsInterop
        {
            [DllImport("user32.dll")]
            public static extern bool GetWindowRect(IntPtr hWnd, out Rect lpRect);

            [DllImport("user32.dll")]
            public static extern uint GetDpiForWindow(IntPtr hwnd);

            /// <summary>
            /// Matches the Win32 RECT layout: four ints holding screen edges in physical pixels.
            /// </summary>
            public struct Rect
            {
                public int Left, Top, Right, Bottom;
            }

        }
    }

    /// <summary>
    /// Base for the pick modes. The overlay fills in Close and SetHint, and subclasses override the
    /// mouse and key methods and draw on CanvasLayer.
    /// </summary>
    public class PickModeHandler
    {
        public Action Close;
        public Action<string> SetHint;
        public Canvas CanvasLayer = new Canvas();
        /// <summary>
        /// Index 0 is the normal fill and index 1 the inverted fill; each subclass constructor
        /// replaces the array with the caller's colours.
        /// </summary>
        public Color[] Colors =
{
            Color.FromArgb(50, 0, 255, 0),
            Color.FromArgb(50, 255, 0, 0)
        };
        /// <summary>
        /// A single brush is shared by every shape a handler draws, so changing its Color in
        /// UpdateVisuals recolours those shapes in place.
        /// </summary>
        public SolidColorBrush Fill = new SolidColorBrush();
        public SolidColorBrush Stroke = Brushes.Gray;
        public double StrokeThickness = 1;
        public double PointThickness = 5;
        /// <summary>
        /// Set from the overlay's DpiScale; handlers multiply canvas coordinates by it to report
        /// physical pixels.
        /// </summary>
        public double Scale;
        public bool Completed;
        public bool Inverted;
        /// <summary>
        /// Set by the first click. After that, Shift no longer toggles Inverted, so the inversion
        /// chosen before picking is the one returned.
        /// </summary>
        public bool IsLocked;

        public object GetContent()
        {
            return CanvasLayer;
        }

        /// <summary>
        /// Locks inversion and refreshes the hint so the Shift entry disappears.
        /// </summary>
        public virtual void MouseDown(object sender, MouseButtonEventArgs e)
        {
            IsLocked = true;
            UpdateHint();
        }

        public virtual void MouseMove(object sender, MouseEventArgs e)
        {
        }

        public virtual void MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Escape marks the pick as not completed and closes the overlay, which makes the static
        /// Pick methods throw. Shift sets Inverted only when it is not already set, so key repeat
        /// causes no extra redraws.
        /// </summary>
        public virtual void KeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Completed = false;
                e.Handled = true;
                Close();
            }

            if (!IsLocked)
                if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
                {
                    if (!Inverted)
                    {
                        Inverted = true;
                        UpdateVisuals();
                    }
                }
        }

        public virtual void KeyUpHandler(object sender, KeyEventArgs e)
        {
            if (!IsLocked)
                if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
                {
                    if (Inverted)
                    {
                        Inverted = false;
                        UpdateVisuals();
                    }
                }
        }

        public virtual void UpdateVisuals()
        {
            Fill.Color = Inverted ? Colors[1] : Colors[0];
            UpdateHint();
        }

        /// <summary>
        /// Hints are joined with " | ". SetHint is null until the handler is attached to an
        /// overlay, so calls made before that have no effect.
        /// </summary>
        protected virtual void UpdateHint()
        {
            var hints = new List<string>();
            if (!IsLocked) hints.Add("Hold SHIFT to invert");
            hints.Add("ESC to cancel");

            SetHint?.Invoke(string.Join(" | ", hints));
        }
    }

    /// <summary>
    /// Transparent overlay window for interactively picking shapes on screen
    /// </summary>
    public class PickingOverlayWindow : OverlayWindow
    {
        private PickModeHandler pickModeHandler;

        /// <summary>
        /// Initializes a new instance of the PickingOverlayWindow class
        /// </summary>
        /// <param name="target">Handle of the window to cover</param>
        /// <param name="pickMode"></param>
        public PickingOverlayWindow(IntPtr target, PickModeHandler pickMode) : base(target)
        {
            PickModeHandler = pickMode;
        }

        /// <summary>
        /// Setting a handler first detaches the previous one, so a replaced handler receives no
        /// more input. The new handler then gets the scale, the close and hint callbacks, and its
        /// canvas as content. DpiScale is already set because the base constructor has run. Key
        /// input uses the Preview events, so the handler sees keys before any child element can
        /// handle them. UpdateVisuals runs last to show the first fill colour and hint.
        /// </summary>
        public PickModeHandler PickModeHandler
        {
            get => pickModeHandler;
            set
            {
                if (pickModeHandler != null)
                {
                    MouseDown -= pickModeHandler.MouseDown;
                    MouseMove -= pickModeHandler.MouseMove;
                    MouseUp -= pickModeHandler.MouseUp;

                    PreviewKeyDown -= pickModeHandler.KeyDownHandler;
                    PreviewKeyUp -= pickModeHandler.KeyUpHandler;
                }

                pickModeHandler = value;

                if (pickModeHandler == null) return;

                pickModeHandler.Scale = DpiScale;

                pickModeHandler.Close = SafeClose;
                pickModeHandler.SetHint = text => HintText = text;

                Content = pickModeHandler.GetContent();

                MouseDown += pickModeHandler.MouseDown;
                MouseMove += pickModeHandler.MouseMove;
                MouseUp += pickModeHandler.MouseUp;

                PreviewKeyDown += pickModeHandler.KeyDownHandler;
                PreviewKeyUp += pickModeHandler.KeyUpHandler;

                pickModeHandler.UpdateVisuals();
            }
        }

        /// <summary>
        /// Each Pick method blocks in ShowDialog until the overlay closes. If Escape or
        /// deactivation closed it, Completed is false and an exception is thrown. Otherwise the
        /// handler's result is returned in pixels relative to the top-left corner of the target
        /// window's rectangle.
        /// </summary>
        public static (Vector2 Point, bool Invert) PickSinglePoint(IntPtr target, Color[] colors)
        {
            var handler = new SinglePointPickHandler(colors);
            var overlay = new PickingOverlayWindow(target, handler);
            overlay.ShowDialog();
            if (!handler.Completed) throw new Exception("Pick single point aborted.");
            return (handler.SinglePoint, handler.Inverted);
        }

        public static (Vector2[] Points, bool Invert) PickPolygon(IntPtr target, Color[] colors)
        {
            var handler = new PolygonPickHandler(colors);
            var overlay = new PickingOverlayWindow(target, handler);
            overlay.ShowDialog();
            if (!handler.Completed) throw new Exception("Pick polygon aborted.");
            return (handler.PolygonPoints, handler.Inverted);
        }

        public static (Vector2 Min, Vector2 Max, bool Invert) PickRectangle(IntPtr target, Color[] colors)
        {
            var handler = new RectanglePickHandler(colors);
            var overlay = new PickingOverlayWindow(target, handler);
            overlay.ShowDialog();
            if (!handler.Completed) throw new Exception("Pick rectangle aborted.");
            var (min, max) = handler.Rectangle;
            return (min, max, handler.Inverted);
        }

        public static (Vector2 Start, Vector2 End, bool Invert) PickLineSegment(IntPtr target, Color[] colors)
        {
            var handler = new LineSegmentPickHandler(colors);
            var overlay = new PickingOverlayWindow(target, handler);
            overlay.ShowDialog();
            if (!handler.Completed) throw new Exception("Pick line segment aborted.");
            var (start, end) = handler.LineSegment;
            return (start, end, handler.Inverted);
        }

        public static (Vector2 Center, float Radius, bool Invert) PickCircle(IntPtr target, Color[] colors)
        {
            var handler = new CirclePickHandler(colors);
            var overlay = new PickingOverlayWindow(target, handler);
            overlay.ShowDialog();
            if (!handler.Completed) throw new Exception("Pick circle aborted.");
            var (center, radius) = handler.Circle;
            return (center, radius, handler.Inverted);
        }
    }
}
