using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// The produced map viewer's chrome and behaviour: how its camera moves and
    /// where pins fall, as pure functions a game-free test exercises.
    /// </summary>
    public static class KitMapLayout
    {
        /// <summary>The lowest zoom.</summary>
        public const float MinZoom = 0.25f;

        /// <summary>The highest zoom.</summary>
        public const float MaxZoom = 8f;

        /// <summary>The zoom factor of one wheel notch.</summary>
        public const float WheelFactor = 1.25f;

        /// <summary>Zoom doublings per second with the stick held fully.</summary>
        public const float PadZoomSpeed = 1f;

        /// <summary>Cursor speed with the stick held fully, in view units per second.</summary>
        public const float PadCursorSpeed = 360f;

        /// <summary>How far the stick must lie from centre to act at all.</summary>
        public const float PadDeadZone = 0.2f;

        /// <summary>How far the cursor must come to an edge before the image
        /// follows, in view units.</summary>
        public const float EdgeMargin = 24f;

        /// <summary>Pin sprite size in its parent.</summary>
        public const float PinSize = 20f;

        /// <summary>How close the cursor must come to a shown pin to select it.</summary>
        public const float HitRadius = 14f;

        /// <summary>How far a pad selects past the cursor, so the cursor need not sit on the pin itself.</summary>
        public const float PadHitRadius = 28f;

        /// <summary>Pin label size in its parent.</summary>
        public const float LabelSize = 13f;

        /// <summary>Space between a pin and its label.</summary>
        public const float LabelGap = 2f;

        /// <summary>Size of the selected pin's ring.</summary>
        public const float SelectionSize = 30f;

        /// <summary>The frame behind the label text.</summary>
        public static readonly KitColor Frame = KitPalette.SheetInset;

        /// <summary>The pin label's text.</summary>
        public static readonly KitColor Label = KitPalette.SheetLabel;

        /// <summary>The selected pin's ring and backing.</summary>
        public static readonly KitColor Selection = KitPalette.SheetValue;

        /// <summary>The cursor marking where a pin will land.</summary>
        public static readonly KitColor Cursor = KitPalette.SheetValue;

        /// <summary>The panel behind the whole view: 35 percent black.</summary>
        public static readonly KitColor Backdrop = new KitColor(0f, 0f, 0f, 0.35f);
    }

    /// <summary>
    /// The map viewer's display rule: a pin shows when reveal-all is on or its
    /// marked place is explored.
    /// </summary>
    public static class KitMapRules
    {
        /// <summary>Whether a pin shows. A missing predicate shows the pin; one that
        /// throws hides it.</summary>
        public static bool Shows(KitVector at, bool always, Func<KitVector, bool> explored)
        {
            // The predicate is skipped when reveal-all is on, so it is only called when it can
            // change the answer.
            if (always || explored == null)
            {
                return true;
            }

            try
            {
                return explored(at);
            }
            catch
            {
                // An exception is swallowed, and the pin stays hidden.
                return false;
            }
        }

        internal static bool Finite(float value)
        {
            // NaN and both infinities fail this test.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static bool Finite(KitVector value)
        {
            return Finite(value.X) && Finite(value.Y);
        }
    }

    /// <summary>
    /// Pan, zoom and the cursor of a map viewer, over a view and a normalized
    /// world: the image's smaller view side covers the map at zoom 1, zoom
    /// grows from there, and the center point stays where the image is looked
    /// at. Normalized, so picture pixel size never enters the arithmetic; and
    /// total, so no camera state is invalid.
    /// </summary>
    public sealed class KitMapCamera
    {
        /// <summary>View extent in view units, width then height.</summary>
        public KitVector ViewSize { get; private set; }

        /// <summary>Camera center in normalized map space, kept where the view is full.</summary>
        public KitVector Center { get; private set; } = Middle;

        /// <summary>Zoom factor over the fit-whole-image scale; 1 fits the image,
        /// larger zooms in, within Min and MaxZoom.</summary>
        public float Zoom { get; private set; } = 1f;

        /// <summary>A camera over a view of the given size, at zoom 1 on the middle of the map.</summary>
        public KitMapCamera(KitVector viewSize)
        {
            Resize(viewSize);
        }

        /// <summary>View units per unit of normalized map: the renderer's pixels-per-unit.</summary>
        public float Scale
        {
            get
            {
                // An 800 by 600 view at zoom 2 gives scale 1200: one map unit spans 1200 view
                // units.
                return KitMath.Min(ViewSize.X, ViewSize.Y) * Zoom;
            }
        }

        /// <summary>Last cursor position, in view coordinates, half the view until moved.</summary>
        public KitVector Cursor { get; private set; }

        /// <summary>The map point under <see cref="Cursor"/>.</summary>
        public KitVector CursorMap
        {
            get
            {
                return ViewToMap(Cursor);
            }
        }

        private KitVector Half
        {
            get
            {
                // This is the view's middle, which the center point maps to.
                return ViewSize / 2f;
            }
        }

        /// <summary>Adopts a new view shape, keeps the looked at point clamped, puts the cursor in the middle.</summary>
        public void Resize(KitVector size)
        {
            if (!KitMapRules.Finite(size))
            {
                // A non-finite size is ignored, and the camera keeps its previous shape and
                // cursor.
                return;
            }

            // Each side is at least 1, so Scale is never zero and the divisions by it are defined.
            ViewSize = new KitVector(KitMath.Max(1f, size.X), KitMath.Max(1f, size.Y));
            // This runs before the cursor reset, because the visible extents depend on the new
            // size.
            Clamp();
            ResetCursor();
        }

        /// <summary>Moves the cursor back to the middle of the view.</summary>
        public void ResetCursor()
        {
            Cursor = Half;
        }

        /// <summary>A normalized map point in view coordinates.</summary>
        public KitVector MapToView(KitVector map)
        {
            // This is the inverse of ViewToMap: at scale 600, map (0.6,0.5) with center (0.5,0.5)
            // lands 60 units right of the middle.
            return (map - Center) * Scale + Half;
        }

        /// <summary>The map point under a view coordinate.</summary>
        public KitVector ViewToMap(KitVector view)
        {
            return (view - Half) / Scale + Center;
        }

        /// <summary>Sets zoom, clamped to <see cref="KitMapLayout.MinZoom"/>..<see cref="KitMapLayout.MaxZoom"/>,
        /// keeping the map point under <paramref name="anchor"/>, by default the middle, put there.</summary>
        public void SetZoom(float zoom, KitVector? anchor = null)
        {
            // A non-finite zoom would make KitMath.Clamp a no-op (NaN fails both
            // comparisons) and poison Scale, Center and Cursor permanently.
            if (!KitMapRules.Finite(zoom))
            {
                return;
            }

            KitVector point = anchor ?? Half;
            if (!KitMapRules.Finite(point))
            {
                return;
            }

            // The map point is captured at the old zoom, so that this point stays under the anchor
            // after the change.
            KitVector map = ViewToMap(point);
            Zoom = KitMath.Clamp(zoom, KitMapLayout.MinZoom, KitMapLayout.MaxZoom);
            // The center is solved at the new scale so the captured point maps back to the anchor.
            // The clamp that follows may move it near the map edges.
            Center = map - (point - Half) / Scale;
            Clamp();
        }

        /// <summary>Each wheel notch scales zoom by <see cref="KitMapLayout.WheelFactor"/>, anchored at
        /// the given point; a positive count zooms in.</summary>
        public void ZoomBy(int steps, KitVector anchor)
        {
            if (steps == 0 || !KitMapRules.Finite(anchor))
            {
                return;
            }

            // Two notches multiply zoom by 1.5625 and minus one notch divides it by 1.25. The
            // result is then clamped.
            SetZoom(Zoom * (float)Math.Pow(KitMapLayout.WheelFactor, steps), anchor);
        }

        /// <summary>Zooms with the right stick held up or down, anchored at the cursor, exponential in time.</summary>
        public void ZoomCursor(float axis, float deltaTime)
        {
            if (!KitMapRules.Finite(axis) || !KitMapRules.Finite(deltaTime) ||
                deltaTime <= 0f || KitMath.Abs(axis) < KitMapLayout.PadDeadZone)
            {
                return;
            }

            // A full stick held for 0.5 s multiplies zoom by 2^0.5, about 1.41. The factor is
            // independent of how the time is split across frames.
            SetZoom(Zoom * (float)Math.Pow(2, KitMath.Clamp(axis, -1f, 1f) *
                KitMapLayout.PadZoomSpeed * deltaTime), Cursor);
        }

        /// <summary>Moves the viewed point by a view space displacement; the image moves the other way, and the clamp holds.</summary>
        public void Pan(KitVector viewDelta)
        {
            if (!KitMapRules.Finite(viewDelta))
            {
                return;
            }

            Center -= viewDelta / Scale;
            Clamp();
        }

        /// <summary>Puts a normalized map point in the middle of the view, clamped.</summary>
        public void CenterOn(KitVector map)
        {
            if (!KitMapRules.Finite(map))
            {
                return;
            }

            Center = map;
            Clamp();
        }

        /// <summary>
        /// Moves the cursor by a stick reading, at most its full speed, so a
        /// diagonal is no faster than a straight line. The cursor stays the
        /// edge margin away from the view's edges; whatever it would have
        /// moved past them pans the image instead.
        /// </summary>
        public void MoveCursor(KitVector stick, float deltaTime)
        {
            if (!KitMapRules.Finite(stick) || !KitMapRules.Finite(deltaTime) || deltaTime <= 0f)
            {
                return;
            }

            // Inside the dead zone the stick does nothing.
            if (stick.SqrMagnitude < KitMapLayout.PadDeadZone * KitMapLayout.PadDeadZone)
            {
                return;
            }

            // Longer than one: cut back to unit length.
            if (stick.SqrMagnitude > 1f)
            {
                stick /= KitMath.Sqrt(stick.SqrMagnitude);
            }

            KitVector target = Cursor + stick * (KitMapLayout.PadCursorSpeed * deltaTime);
            // The margin is at most half the smaller side, so the clamp range is never empty.
            float bound = KitMath.Min(KitMapLayout.EdgeMargin,
                KitMath.Min(ViewSize.X, ViewSize.Y) / 2f);
            var clamped = new KitVector(
                KitMath.Clamp(target.X, bound, ViewSize.X - bound),
                KitMath.Clamp(target.Y, bound, ViewSize.Y - bound));
            // Whatever motion the clamp removes becomes the pan. For example, a target 10 units
            // past the right bound pans the view 10 units right.
            KitVector overshoot = target - clamped;
            if (overshoot != KitVector.Zero)
            {
                // The pan is also clamped. At the map edge the overshoot is lost and the cursor
                // just stops.
                Pan(KitVector.Zero - overshoot);
            }

            // The cursor is stored clamped even when the pan could not move.
            Cursor = clamped;
        }

        /// <summary>The slice of the normalized map the view covers, clipped to the map.</summary>
        public KitRect VisibleMap
        {
            get
            {
                // These are the map points under the view's corners. The clamp to 0..1 that
                // follows trims any part that lies off the map.
                KitVector low = ViewToMap(KitVector.Zero);
                KitVector high = ViewToMap(ViewSize);
                return KitRect.MinMax(KitMath.Max(0, low.X), KitMath.Max(0, low.Y),
                    KitMath.Min(1, high.X), KitMath.Min(1, high.Y));
            }
        }

        /// <summary>The visible slice in view coordinates, where the map image is drawn.</summary>
        public KitRect ImageRect
        {
            get
            {
                KitRect map = VisibleMap;
                KitVector low = MapToView(new KitVector(map.XMin, map.YMin));
                KitVector high = MapToView(new KitVector(map.XMax, map.YMax));
                return KitRect.MinMax(low.X, low.Y, high.X, high.Y);
            }
        }

        /// <summary>Whether a view point lies within the view, with a margin.</summary>
        public bool InView(KitVector view, float margin)
        {
            return KitMapRules.Finite(view) && view.X >= -margin && view.Y >= -margin &&
                view.X <= ViewSize.X + margin && view.Y <= ViewSize.Y + margin;
        }

        /// <summary>The shown pin nearest a cursor within the radius, or -1; on a tie the first
        /// index wins. Without a predicate every pin is shown.</summary>
        public int HitTest(KitVector view, IReadOnlyList<KitVector> pins, Func<int, bool> shows,
            float radius)
        {
            if (pins == null || !KitMapRules.Finite(view) || !KitMapRules.Finite(radius) || radius < 0f)
            {
                return -1;
            }

            int best = -1;
            // Distances are compared squared. A pin exactly at the radius still qualifies.
            float bestDistance = radius * radius;
            for (int index = 0; index < pins.Count; index++)
            {
                if (!KitMapRules.Finite(pins[index]))
                {
                    continue;
                }

                bool shown = true;
                if (shows != null)
                {
                    try
                    {
                        shown = shows(index);
                    }
                    catch
                    {
                        shown = false;
                    }
                }

                if (!shown)
                {
                    continue;
                }

                float distance = (MapToView(pins[index]) - view).SqrMagnitude;
                // A later pin replaces the current one only if it is strictly closer, so on a tie
                // the earlier index wins.
                if (distance <= bestDistance && (best < 0 || distance < bestDistance))
                {
                    best = index;
                    bestDistance = distance;
                }
            }

            return best;
        }

        // On an axis the view spans the whole map, the center sits on the
        // map's middle; otherwise the view is kept inside the map.
        private void Clamp()
        {
            float scale = Scale;
            // The extent is the fraction of the map the view covers on each axis. An 800 by 600
            // view at zoom 1 covers 1.33 by 1.
            Center = new KitVector(Axis(Center.X, ViewSize.X / scale),
                Axis(Center.Y, ViewSize.Y / scale));
        }

        private static float Axis(float centre, float extent)
        {
            // At extent 0.5 the center is held within 0.25..0.75, so the view never shows beyond
            // the map. At extent 1 or more it is fixed at 0.5.
            return extent >= 1f ? 0.5f : KitMath.Clamp(centre, extent / 2f, 1f - extent / 2f);
        }

        private static readonly KitVector Middle = new KitVector(0.5f, 0.5f);
    }

    /// <summary>
    /// Map background frames in a large and a small border. Both are
    /// visual-only and opt-in.
    /// </summary>
    public static class KitMapFrameRules
    {
        /// <summary>The single optional-content group; one toggle governs every frame.</summary>
        public const string ConfigName = "Cyribex Map Frames";

        /// <summary>Off by default.</summary>
        public const bool DefaultOn = false;

        /// <summary>The large border, in pixels.</summary>
        public const float LargeBorder = 28f;

        /// <summary>The small border, in pixels.</summary>
        public const float SmallBorder = 8f;

        /// <summary>Frame border thickness: horizontal and vertical thicknesses are
        /// equal.</summary>
        public static float Thickness(KitMapFrameKind kind)
        {
            // Any kind other than Large gets the small border.
            return kind == KitMapFrameKind.Large ? LargeBorder : SmallBorder;
        }

        /// <summary>The large border over the kind's thickness, so a frame drawn for
        /// the large border scales to the kind's own.</summary>
        public static float PixelsPerUnitMultiplier(KitMapFrameKind kind)
        {
            // This gives 1 for the large border and 3.5 for the small one.
            return LargeBorder / Thickness(kind);
        }

        /// <summary>The overlay's rectangle: the map's size, never negative, plus a
        /// border on either side.</summary>
        public static KitRect Overlay(KitMapFrameKind kind, float mapWidth, float mapHeight)
        {
            float border = 2f * Thickness(kind);
            // A small frame round a 100 by 50 map gives a 116 by 66 rectangle. A negative size
            // counts as 0.
            return new KitRect(0f, 0f, System.Math.Max(0f, mapWidth) + border,
                System.Math.Max(0f, mapHeight) + border);
        }

        /// <summary>Build, keep, remove or nothing: an existing overlay is removed as soon
        /// as it is disabled or can no longer be built.</summary>
        public static KitMapFrameAction Decide(bool enabled, bool canBuild, bool exists)
        {
            // Keep and Build both require the frame to be enabled and buildable now.
            if (enabled && canBuild)
            {
                return exists ? KitMapFrameAction.Keep : KitMapFrameAction.Build;
            }

            return exists ? KitMapFrameAction.Remove : KitMapFrameAction.None;
        }
    }
}
