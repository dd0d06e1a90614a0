/*
 * Five pick modes built on PickModeHandler, each keeping canvas points in a PointCollection whose
 * last entry follows the cursor and drawing a preview with the shared fill brush. A single point
 * and a line segment are taken by pressing and releasing the button. A rectangle and a circle are
 * taken by two clicks, with the mouse move between them stretching the shape. A polygon is taken
 * by clicking vertices and pressing Enter. The rectangle, circle and polygon modes undo with
 * Backspace, and a pick that is emptied unlocks Shift inversion again. Results are canvas
 * coordinates multiplied by Scale, which gives physical pixels.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Path = System.Windows.Shapes.Path;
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
    /// <summary>
    /// Pick handler for a single point shown as a small marker
    /// </summary>
    public class SinglePointPickHandler : PickModeHandler
    {

        /// <summary>
        /// Element 0 is the picked point. Further presses before release append points, but only
        /// the first point is read.
        /// </summary>
        private readonly PointCollection points = new PointCollection();

        private Ellipse currentCircle;

        /// <summary>
        /// Canvas units times Scale; at Scale 1.5, a click at (40, 20) gives (60, 30).
        /// </summary>
        public Vector2 SinglePoint => new((float)(points[0].X * Scale), (float)(points[0].Y * Scale));

        public SinglePointPickHandler(Color[] colors)
        {
            Colors = colors;
        }

        public override void MouseDown(object sender, MouseButtonEventArgs e)
        {
            base.MouseDown(sender, e);
            if (points.Count == 0)
            {
                points.Add(e.GetPosition(CanvasLayer));
                currentCircle = new Ellipse
                {
                    Stroke = Stroke,
                    StrokeThickness = StrokeThickness,
                    Fill = Fill
                };
                // Offsetting the top-left corner by half of PointThickness centres the marker on
                // the click.
                Canvas.SetLeft(currentCircle, points[0].X - 0.5 * PointThickness);
                Canvas.SetTop(currentCircle, points[0].Y - 0.5 * PointThickness);
                currentCircle.Width = PointThickness;
                CanvasLayer.Children.Add(currentCircle);
            }
            else
            {
                points.Add(e.GetPosition(CanvasLayer));
            }
        }


        /// <summary>
        /// Moves the last point with the cursor; the marker is placed again at the first point and
        /// given both width and height.
        /// </summary>
        public override void MouseMove(object sender, MouseEventArgs e)
        {
            if (points.Count == 0) return;
            points[points.Count - 1] = e.GetPosition(CanvasLayer);
            Canvas.SetLeft(currentCircle, points[0].X - 0.5 * PointThickness);
            Canvas.SetTop(currentCircle, points[0].Y - 0.5 * PointThickness);
            currentCircle.Width = PointThickness;
            currentCircle.Height = PointThickness;
        }

        /// <summary>
        /// Releasing the button ends the pick as completed.
        /// </summary>
        public override void MouseUp(object sender, MouseButtonEventArgs e)
        {
            Completed = true;
            Close();
        }
    }


    public class RectanglePickHandler : PickModeHandler
    {

        /// <summary>
        /// After the first click this holds two entries: the fixed corner and the corner that
        /// follows the cursor.
        /// </summary>
        private readonly PointCollection points = new PointCollection();

        private readonly RectangleGeometry currentRectangle;



        public RectanglePickHandler(Color[] colors)
        {
            Colors = colors;
            currentRectangle = new RectangleGeometry();
            // The Path shares the handler's Fill brush, so Shift inversion recolours the preview
            // even before the first click.
            var path = new Path
            {
                Stroke = Stroke,
                StrokeThickness = StrokeThickness,
                Fill = Fill,
                Data = currentRectangle
            };
            CanvasLayer.Children.Add(path);
        }

        /// <summary>
        /// On the first click, the base call locks inversion, both corners start at the click, and
        /// the hint switches to the undo variant. Any later click completes the pick.
        /// </summary>
        public override void MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (points.Count == 0)
            {
                base.MouseDown(sender, e);
                points.Add(e.GetPosition(CanvasLayer));
                points.Add(e.GetPosition(CanvasLayer));
                currentRectangle.Rect = new Rect(points[0], points[1]);
                UpdateHint();
            }
            else
            {
                Completed = true;
                Close();
            }
        }


        public override void MouseMove(object sender, MouseEventArgs e)
        {
            if (points.Count > 0)
            {
                points[points.Count - 1] = e.GetPosition(CanvasLayer);
                // A Rect built from two points orders them itself, so dragging up or left still
                // gives a positive width and height.
                currentRectangle.Rect = new Rect(points[0], points[1]);
            }
        }

        public override void MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Min and max are taken per axis and then scaled: corners (30, 40) and (10, 60) at Scale
        /// 1.5 give Min (15, 60) and Max (45, 90).
        /// </summary>
        public (Vector2 Min, Vector2 Max) Rectangle => (RectangleMin, RectangleMax);

        Vector2 RectangleMin =>
            new((float)(Scale * Math.Min(points[0].X, points[1].X)), (float)(Scale * Math.Min(points[0].Y, points[1].Y)));


        Vector2 RectangleMax =>
            new((float)(Scale * Math.Max(points[0].X, points[1].X)), (float)(Scale * Math.Max(points[0].Y, points[1].Y)));

        protected override void UpdateHint()
        {
            var hints = new List<string>();
            if (!IsLocked) hints.Add("Hold SHIFT to invert");
            if (IsLocked) hints.Add("BACKSPACE to undo");
            hints.Add("ESC to cancel");
            SetHint?.Invoke(string.Join(" | ", hints));
        }

        /// <summary>
        /// The base handles Escape and Shift first. Backspace drops both corners, empties the
        /// preview and unlocks, so the next click starts a new rectangle and Shift works again.
        /// </summary>
        public override void KeyDownHandler(object sender, KeyEventArgs e)
        {
            base.KeyDownHandler(sender, e);
            if (e.Key == Key.Back)
            {
                if (points.Count > 0)
                {
                    points.Clear();
                    currentRectangle.Rect = Rect.Empty;
                    IsLocked = false;
                    UpdateHint();
                }
            }
        }
    }

    public class CirclePickHandler : PickModeHandler
    {

        /// <summary>
        /// Points 0 and 1 are the two ends of a diameter; point 1 follows the cursor.
        /// </summary>
        private readonly PointCollection points = new PointCollection();

        private readonly EllipseGeometry currentCircle;


        private Vector2 CircleCenter => new((float)(0.5 * Scale * (points[0].X + points[1].X)),
            (float)(0.5 * Scale * (points[0].Y + points[1].Y)));

        /// <summary>
        /// Distance from the scaled first point to the scaled centre: ends (0, 0) and (10, 0) at
        /// Scale 2 give centre (10, 0) and radius 10.
        /// </summary>
        private float CircleRadius => (SinglePoint - CircleCenter).Length();

        public (Vector2 Center, float Radius) Circle => (CircleCenter, CircleRadius);

        public CirclePickHandler(Color[] colors)
        {
            Colors = colors;
            currentCircle = new EllipseGeometry();
            var path = new Path
            {
                Stroke = Stroke,
                StrokeThickness = StrokeThickness,
                Fill = Fill,
                Data = currentCircle
            };
            CanvasLayer.Children.Add(path);
        }

        /// <summary>
        /// The first click anchors one end of the diameter and locks inversion; the next click
        /// completes the pick.
        /// </summary>
        public override void MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (points.Count == 0)
            {
                base.MouseDown(sender, e);
                points.Add(e.GetPosition(CanvasLayer));
                points.Add(e.GetPosition(CanvasLayer));
                currentCircle.Center = points[0];
                UpdateHint();
            }
            else
            {
                Completed = true;
                Close();
            }
        }


        public override void MouseMove(object sender, MouseEventArgs e)
        {
            if (points.Count <= 0) return;
            points[points.Count - 1] = e.GetPosition(CanvasLayer);
            // Same construction as CircleCenter and CircleRadius but in canvas units, so the
            // preview circle passes through both the anchor and the cursor.
            double center_x = 0.5 * (points[0].X + points[1].X);
            double center_y = 0.5 * (points[0].Y + points[1].Y);
            double radius = Math.Sqrt((center_x - points[0].X) * (center_x - points[0].X) +
                                      (center_y - points[0].Y) * (center_y - points[0].Y));
            currentCircle.Center = new Point(center_x, center_y);
            currentCircle.RadiusX = radius;
            currentCircle.RadiusY = radius;
        }

        public override void MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        protected override void UpdateHint()
        {
            var hints = new List<string>();
            if (!IsLocked) hints.Add("Hold SHIFT to invert");
            if (IsLocked) hints.Add("BACKSPACE to undo");
            hints.Add("ESC to cancel");
            SetHint?.Invoke(string.Join(" | ", hints));
        }

        public override void KeyDownHandler(object sender, KeyEventArgs e)
        {
            base.KeyDownHandler(sender, e);
            // Backspace drops both ends, shrinks the preview to zero radius and unlocks.
            if (e.Key == Key.Back)
            {
                if (points.Count > 0)
                {
                    points.Clear();
                    currentCircle.RadiusX = 0;
                    currentCircle.RadiusY = 0;
                    IsLocked = false;
                    UpdateHint();
                }
            }
        }

        private Vector2 SinglePoint => new((float)(points[0].X * Scale), (float)(points[0].Y * Scale));
    }

    public class PolygonPickHandler : PickModeHandler
    {

        /// <summary>
        /// Preview from the first vertex to the cursor. It is shown while only one edge exists;
        /// after the second click the polygon path draws the edges.
        /// </summary>
        private Line currentLine;

        /// <summary>
        /// Holds the placed vertices followed by one trailing point that tracks the cursor. The
        /// figure has a segment for every point after StartPoint, and its last segment also tracks
        /// the cursor.
        /// </summary>
        private readonly PointCollection points = new PointCollection();

        private readonly PathFigure currentPolygon;

        public Vector2[] PolygonPoints => points.Select(p => new Vector2((float)(p.X * Scale), (float)(p.Y * Scale)))
            .ToArray();

        public PolygonPickHandler(Color[] colors)
        {
            Colors = colors;
            currentPolygon = new PathFigure();
            var geometry = new PathGeometry(new[] { currentPolygon });
            var path = new Path
            {
                Stroke = Stroke,
                StrokeThickness = StrokeThickness,
                Fill = Fill,
                Data = geometry
            };
            CanvasLayer.Children.Add(path);
        }

        protected override void UpdateHint()
        {
            var hints = new List<string>();
            if (!IsLocked) hints.Add("Hold SHIFT to invert");
            if (IsLocked)
            {
                hints.Add("BACKSPACE to undo");
                if (points.Count > 2) hints.Add("ENTER to confirm");
            }

            hints.Add("ESC to cancel");
            SetHint?.Invoke(string.Join(" | ", hints));
        }

        /// <summary>
        /// The base call locks inversion on every click. The first click puts the start vertex and
        /// the trailing point at the same spot. Each later click adds a new trailing point at the
        /// click, and the old trailing point, kept at the cursor by MouseMove, stays as a vertex. A
        /// click on the last placed vertex is ignored, so no zero-length edge is added.
        /// </summary>
        public override void MouseDown(object sender, MouseButtonEventArgs e)
        {
            base.MouseDown(sender, e);

            if (points.Count == 0)
            {
                points.Add(e.GetPosition(CanvasLayer));
                points.Add(e.GetPosition(CanvasLayer));
                currentPolygon.StartPoint = points[0];
                currentPolygon.Segments.Add(new LineSegment(points[1], true));

                currentLine ??= new Line
                {
                    Stroke = Stroke,
                    StrokeThickness = StrokeThickness,
                    Fill = Fill
                };

                currentLine.X1 = points[0].X;
                currentLine.X2 = points[1].X;
                currentLine.Y1 = points[0].Y;
                currentLine.Y2 = points[1].Y;
                CanvasLayer.Children.Add(currentLine);
            }
            else
            {
                if (points.Count < 2) return;
                var location = e.GetPosition(CanvasLayer);
                var previousPoint = points[points.Count - 2];
                if (location == previousPoint) return;
                points.Add(location);
                currentPolygon.Segments.Add(new LineSegment(points[points.Count - 1], true));
                // Closing the figure draws the edge back to the start, so the preview shows as a
                // filled polygon.
                currentPolygon.IsClosed = true;
                CanvasLayer.Children.Remove(currentLine);
            }
        }

        public override void MouseMove(object sender, MouseEventArgs e)
        {
            if (points.Count <= 0) return;
            points[points.Count - 1] = e.GetPosition(CanvasLayer);
            if (points.Count == 2)
            {
                currentLine.X1 = points[0].X;
                currentLine.X2 = points[1].X;
                currentLine.Y1 = points[0].Y;
                currentLine.Y2 = points[1].Y;
            }

            if (currentPolygon.Segments.Count > 0)
                currentPolygon.Segments[currentPolygon.Segments.Count - 1] = new LineSegment(points[points.Count - 1], true);
        }

        /// <summary>
        /// Backspace removes the last placed vertex and its segment and keeps the trailing point.
        /// When only the start and the trailing point are left, it clears everything and unlocks
        /// instead. When exactly two points remain, the preview line is shown again. Enter needs
        /// more than three points, meaning at least three placed vertices plus the trailing one.
        /// For example, clicks at A, B and C with the cursor at D hold [A, B, C, D], and Enter
        /// drops D and completes with [A, B, C].
        /// </summary>
        public override void KeyDownHandler(object sender, KeyEventArgs e)
        {
            base.KeyDownHandler(sender, e);
            if (e.Key == Key.Back)
            {
                if (points.Count == 0) return;
                if (points.Count > 2)
                    points.RemoveAt(points.Count - 2);
                else
                {
                    CanvasLayer.Children.Remove(currentLine);
                    points.Clear();
                    IsLocked = false;
                }

                if (currentPolygon.Segments.Count > 0)
                {
                    if (currentPolygon.Segments.Count > 1)
                        currentPolygon.Segments.RemoveAt(currentPolygon.Segments.Count - 2);
                    else
                    {
                        currentPolygon.Segments.Clear();
                    }
                }

                if (points.Count == 2)
                {
                    CanvasLayer.Children.Add(currentLine);
                    currentLine.X1 = points[0].X;
                    currentLine.X2 = points[1].X;
                    currentLine.Y1 = points[0].Y;
                    currentLine.Y2 = points[1].Y;
                }

                UpdateHint();
            }

            if (e.Key == Key.Return)
            {
                if (points.Count > 3)
                {
                    points.RemoveAt(points.Count - 1);
                    Completed = true;
                    e.Handled = true;
                    Close();
                }
            }
        }
    }

    /// <summary>
    /// Pressing sets both ends at the same spot, dragging moves the end, and releasing completes
    /// the pick.
    /// </summary>
    public class LineSegmentPickHandler : PickModeHandler
    {

        private Line currentLine;

        private readonly PointCollection points = new PointCollection();

        public (Vector2 Start, Vector2 End) LineSegment => (StartPoint, EndPoint);

        public LineSegmentPickHandler(Color[] colors)
        {
            Colors = colors;
            // Sets the fill colour now. The hint appears only after the overlay assigns SetHint
            // and calls UpdateVisuals again.
            UpdateVisuals();
        }

        public override void MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Locks inversion directly rather than through the base, so pressing does not refresh
            // the hint; presses after the first are ignored.
            IsLocked = true;
            if (points.Count != 0) return;
            points.Add(e.GetPosition(CanvasLayer));
            points.Add(e.GetPosition(CanvasLayer));
            currentLine ??= new Line
            {
                Stroke = Stroke,
                StrokeThickness = StrokeThickness,
                Fill = Fill
            };

            currentLine.X1 = points[0].X;
            currentLine.X2 = points[1].X;
            currentLine.Y1 = points[0].Y;
            currentLine.Y2 = points[1].Y;
            CanvasLayer.Children.Add(currentLine);
        }

        public override void MouseMove(object sender, MouseEventArgs e)
        {
            if (points.Count <= 0) return;
            points[points.Count - 1] = e.GetPosition(CanvasLayer);
            currentLine.X2 = points[1].X;
            currentLine.Y2 = points[1].Y;
        }

        public override void MouseUp(object sender, MouseButtonEventArgs e)
        {
            Completed = true;
            Close();
        }

        /// <summary>
        /// Both ends are canvas coordinates times Scale.
        /// </summary>
        Vector2 StartPoint =>
            new((float)(Scale * points[0].X), (float)(Scale * points[0].Y));


        Vector2 EndPoint =>
            new((float)(Scale * points[1].X), (float)(Scale * points[1].Y));
    }
}
