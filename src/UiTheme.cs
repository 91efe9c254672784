/*
 * Builds the overlay's colours and GUI styles from one font size, and gives the IMGUI drawing code
 * helpers for text, rounded shapes and icons. Shapes are Unity's rounded-rectangle DrawTexture
 * calls on the white texture, tinted per call. Icons are point lists in a unit box that Stroke
 * turns into rounded rectangles scaled to the target rect. The only textures it creates are the
 * 1×1 backgrounds Solid makes during construction, kept so Dispose can destroy them. The styles
 * still point at those textures, so after Dispose their backgrounds no longer exist.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HowToFishDirect
{
    /// <summary>
    /// Every value has a case in Icon; one added without a case would draw nothing there.
    /// </summary>
    internal enum IconKind
    {
        ChevronLeft,
        ChevronRight,
        Close,
        Plus,
        Minus,
        ArrowRight,
        Sliders,
        Power,
        Copy,
        Error,
        Info,
        Check
    }

    /// <summary>
    /// The overlay's dark theme: colours, text styles sized from one font size, and shapes and
    /// icons drawn in code, so the mod ships no images. DirectOverlay builds a new theme when the
    /// font size changes and disposes the old one, which frees the textures it made.
    /// </summary>
    internal sealed class UiTheme : IDisposable
    {
        public readonly Color Primary = new Color(0.20f, 0.78f, 0.56f);
        public readonly Color PrimaryHi = new Color(0.31f, 0.87f, 0.65f);
        public readonly Color OnPrimary = new Color(0.03f, 0.11f, 0.08f);
        public readonly Color Amber = new Color(0.96f, 0.70f, 0.26f);
        public readonly Color AmberHi = new Color(1f, 0.79f, 0.38f);
        public readonly Color OnAmber = new Color(0.13f, 0.08f, 0.02f);
        public readonly Color Danger = new Color(0.90f, 0.33f, 0.33f);
        public readonly Color DangerHi = new Color(0.97f, 0.44f, 0.44f);
        public readonly Color OnDanger = new Color(1f, 1f, 1f);
        public readonly Color Blue = new Color(0.37f, 0.61f, 0.96f);
        public readonly Color Card = new Color(0.13f, 0.14f, 0.17f);
        public readonly Color CardHover = new Color(0.17f, 0.18f, 0.22f);
        /// <summary>
        /// Border, BorderHi and Divider are white at low alpha, so they lighten whatever lies
        /// beneath instead of being a fixed shade.
        /// </summary>
        public readonly Color Border = new Color(1f, 1f, 1f, 0.08f);
        public readonly Color BorderHi = new Color(1f, 1f, 1f, 0.18f);
        public readonly Color Divider = new Color(1f, 1f, 1f, 0.06f);
        public readonly Color Text = new Color(0.93f, 0.94f, 0.96f);
        public readonly Color TextMuted = new Color(0.66f, 0.69f, 0.74f);
        public readonly Color TextDim = new Color(0.45f, 0.48f, 0.53f);

        public readonly GUIStyle Window;
        public readonly GUIStyle Scrollbar;
        public readonly GUIStyle Title;
        public readonly GUIStyle Caption;
        public readonly GUIStyle Body;
        public readonly GUIStyle Muted;
        public readonly GUIStyle Section;
        public readonly GUIStyle CardTitle;
        public readonly GUIStyle CardSub;
        public readonly GUIStyle ButtonText;
        public readonly GUIStyle Field;
        public readonly GUIStyle Placeholder;
        public readonly GUIStyle Success;
        public readonly GUIStyle Wrap;

        /// <summary>
        /// Unity textures are not freed by the garbage collector, so each one Solid makes is kept
        /// here for Dispose to destroy.
        /// </summary>
        private readonly List<Texture2D> _textures = new List<Texture2D>();

        public UiTheme(int fontSize)
        {
            // Every style is sized relative to the one font size, so the whole panel scales with it.
            Window = new GUIStyle();
            // A 1×1 texture stretched as the background: near-black at 97% opacity.
            Window.normal.background = Solid(new Color(0.08f, 0.09f, 0.11f, 0.97f));

            // 8 px track plus a 3 px gap: the 11 px the diagnostics box allows for.
            Scrollbar = new GUIStyle { fixedWidth = 8f, margin = new RectOffset(3, 0, 0, 0) };
            Scrollbar.normal.background = Solid(new Color(1f, 1f, 1f, 0.06f));

            // With fontSize 14 this gives Title 17, Body 14, Section 12 and Caption 10; TextStyle
            // floors every size at 8, so fontSize 10 gives Caption 8, not 6.
            Title = TextStyle(fontSize + 3, Text, FontStyle.Bold);
            Caption = TextStyle(fontSize - 4, TextDim, FontStyle.Normal);
            Body = TextStyle(fontSize, Text, FontStyle.Normal);
            Muted = TextStyle(fontSize - 1, TextMuted, FontStyle.Normal);
            Section = TextStyle(fontSize - 2, TextMuted, FontStyle.Bold);
            CardTitle = TextStyle(fontSize + 1, Text, FontStyle.Bold);
            CardSub = TextStyle(fontSize - 3, TextMuted, FontStyle.Normal);
            // TextStyle centres text vertically on one line; wrapping styles switch to upper-left
            // so extra lines grow downward from the top.
            CardSub.wordWrap = true;
            CardSub.alignment = TextAnchor.UpperLeft;
            ButtonText = TextStyle(fontSize, Text, FontStyle.Bold);
            ButtonText.alignment = TextAnchor.MiddleCenter;
            Field = TextStyle(fontSize, Text, FontStyle.Normal);
            // Field text starts 14 px from the left edge and stops 10 px before the right.
            Field.padding = new RectOffset(14, 10, 0, 0);
            Field.normal.background = Solid(new Color(1f, 1f, 1f, 0.06f));
            Placeholder = TextStyle(fontSize, TextDim, FontStyle.Normal);
            Success = TextStyle(fontSize - 1, Primary, FontStyle.Bold);
            Wrap = TextStyle(fontSize - 2, TextMuted, FontStyle.Normal);
            Wrap.wordWrap = true;
            Wrap.alignment = TextAnchor.UpperLeft;
        }

        private static GUIStyle TextStyle(int size, Color color, FontStyle fontStyle)
        {
            var style = new GUIStyle { fontSize = Math.Max(8, size), fontStyle = fontStyle, alignment = TextAnchor.MiddleLeft };
            style.normal.textColor = color;
            return style;
        }

        /// <summary>
        /// Apply uploads the changed pixel so it is shown; each call adds one more texture, which
        /// lives until Dispose.
        /// </summary>
        private Texture2D Solid(Color color)
        {
            var tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, color);
            tex.Apply();
            _textures.Add(tex);
            return tex;
        }

        public static Color WithA(Color c, float alpha)
        {
            return new Color(c.r, c.g, c.b, alpha);
        }

        /// <summary>
        /// Centres a width×height rect on r, which may extend past r: a 20×20 rect centred in (0,
        /// 0, 10, 10) starts at (-5, -5).
        /// </summary>
        public static Rect Center(Rect r, float width, float height)
        {
            return new Rect(r.center.x - width * 0.5f, r.center.y - height * 0.5f, width, height);
        }

        /// <summary>A rounded rectangle filled with the colour.</summary>
        public void Fill(Rect r, float radius, Color color)
        {
            // Border width 0 fills the shape; the white texture is tinted by color, and radius
            // applies to all four corners.
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, color, 0f, radius);
        }

        /// <summary>A rounded rectangle outlined 1 px.</summary>
        public void Ring(Rect r, float radius, Color color)
        {
            // A border width of 1 draws only the outline, leaving the inside untouched.
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, color, 1f, radius);
        }

        public void DrawText(Rect r, string text, GUIStyle style)
        {
            GUI.Label(r, text, style);
        }

        /// <summary>
        /// Styles are shared, so the text colour is swapped only for this label and put back;
        /// without restoring, every later text in this style would take the colour.
        /// </summary>
        public void DrawText(Rect r, string text, GUIStyle style, Color color)
        {
            Color old = style.normal.textColor;
            style.normal.textColor = color;
            GUI.Label(r, text, style);
            style.normal.textColor = old;
        }

        public Vector2 TextSize(string text, GUIStyle style)
        {
            return style.CalcSize(new GUIContent(text));
        }

        /// <summary>
        /// Icons are strokes in a unit box scaled to r: straight strokes are thin rectangles laid
        /// step by step along the line, and round parts are rounded rectangles.
        /// </summary>
        public void Icon(Rect r, IconKind kind, Color color)
        {
            // Stroke width is 11% of the icon's width but never below 1.5 px: a 20 px icon gets
            // 2.2 px, a 10 px icon 1.5 px.
            float w = Mathf.Max(1.5f, r.width * 0.11f);
            switch (kind)
            {
                case IconKind.ChevronLeft:
                    // Three points make two segments meeting at the tip: x 0.35 for the left
                    // chevron, 0.65 for the right.
                    Stroke(r, w, color, 0.62f, 0.2f, 0.35f, 0.5f, 0.62f, 0.8f);
                    break;
                case IconKind.ChevronRight:
                    Stroke(r, w, color, 0.38f, 0.2f, 0.65f, 0.5f, 0.38f, 0.8f);
                    break;
                case IconKind.Close:
                    Stroke(r, w, color, 0.25f, 0.25f, 0.75f, 0.75f);
                    Stroke(r, w, color, 0.75f, 0.25f, 0.25f, 0.75f);
                    break;
                case IconKind.Plus:
                    Stroke(r, w, color, 0.5f, 0.2f, 0.5f, 0.8f);
                    Stroke(r, w, color, 0.2f, 0.5f, 0.8f, 0.5f);
                    break;
                case IconKind.Minus:
                    Stroke(r, w, color, 0.2f, 0.5f, 0.8f, 0.5f);
                    break;
                case IconKind.ArrowRight:
                    Stroke(r, w, color, 0.2f, 0.5f, 0.8f, 0.5f);
                    Stroke(r, w, color, 0.55f, 0.25f, 0.8f, 0.5f, 0.55f, 0.75f);
                    break;
                case IconKind.Sliders:
                    // Three rails at heights 0.25, 0.5 and 0.75, each with a round knob 0.18 wide
                    // centred at x 0.35, 0.65 and 0.45 in that order.
                    for (int i = 0; i < 3; i++)
                    {
                        float y = 0.25f + i * 0.25f;
                        float knob = i == 1 ? 0.65f : (i == 0 ? 0.35f : 0.45f);
                        Stroke(r, w, color, 0.15f, y, 0.85f, y);
                        Fill(Box(r, knob - 0.09f, y - 0.09f, 0.18f, 0.18f), r.width * 0.09f, color);
                    }
                    break;
                case IconKind.Power:
                    // The ring's box is 0.7 wide, so a radius of 0.35 of the width makes it a
                    // circle in a square icon; the stroke runs from near the top down to
                    // mid-height.
                    Ring(Box(r, 0.15f, 0.2f, 0.7f, 0.7f), r.width * 0.35f, color);
                    Stroke(r, w, color, 0.5f, 0.08f, 0.5f, 0.5f);
                    break;
                case IconKind.Copy:
                    Ring(Box(r, 0.32f, 0.32f, 0.5f, 0.5f), r.width * 0.08f, color);
                    Ring(Box(r, 0.16f, 0.16f, 0.5f, 0.5f), r.width * 0.08f, color);
                    break;
                case IconKind.Error:
                    // A radius of half the 0.9 box makes the ring a circle in a square icon; the
                    // stroke and dot form the mark inside it.
                    Ring(Box(r, 0.05f, 0.05f, 0.9f, 0.9f), r.width * 0.45f, color);
                    Stroke(r, w, color, 0.5f, 0.27f, 0.5f, 0.56f);
                    Fill(Box(r, 0.44f, 0.66f, 0.12f, 0.12f), r.width * 0.06f, color);
                    break;
                case IconKind.Info:
                    Ring(Box(r, 0.05f, 0.05f, 0.9f, 0.9f), r.width * 0.45f, color);
                    Fill(Box(r, 0.44f, 0.22f, 0.12f, 0.12f), r.width * 0.06f, color);
                    Stroke(r, w, color, 0.5f, 0.43f, 0.5f, 0.74f);
                    break;
                case IconKind.Check:
                    Stroke(r, w, color, 0.2f, 0.52f, 0.42f, 0.74f, 0.8f, 0.3f);
                    break;
            }
        }

        /// <summary>
        /// Maps unit-box fractions to pixels: with r = (10, 20, 20, 20), Box(r, 0.25, 0.25, 0.5,
        /// 0.5) is (15, 25, 10, 10).
        /// </summary>
        private static Rect Box(Rect r, float x, float y, float w, float h)
        {
            return new Rect(r.x + x * r.width, r.y + y * r.height, w * r.width, h * r.height);
        }

        /// <summary>A polyline through unit-box points given as x, y pairs.</summary>
        private void Stroke(Rect r, float width, Color color, params float[] points)
        {
            // Consecutive pairs form segments, so n points draw n − 1 segments; fewer than two
            // points draw nothing and an odd trailing value is ignored.
            for (int i = 0; i + 3 < points.Length; i += 2)
            {
                float ax = r.x + points[i] * r.width, ay = r.y + points[i + 1] * r.height;
                float bx = r.x + points[i + 2] * r.width, by = r.y + points[i + 3] * r.height;
                float dx = bx - ax, dy = by - ay;
                float length = Mathf.Sqrt(dx * dx + dy * dy);
                // Horizontal and vertical segments need no stepping; growing the rect by half a
                // width at each end rounds the ends and covers joins.
                if (dx == 0f || dy == 0f)
                {
                    // Straight across or down: one rectangle.
                    Fill(new Rect(Mathf.Min(ax, bx) - width * 0.5f, Mathf.Min(ay, by) - width * 0.5f,
                        Mathf.Abs(dx) + width, Mathf.Abs(dy) + width), width * 0.5f, color);
                    continue;
                }

                // Diagonals are dots of the stroke width spaced half a width apart, so they
                // overlap into a line: a 10 px segment at width 2 has 10 steps and 11 dots, both
                // ends included.
                int steps = Mathf.CeilToInt(length / (width * 0.5f));
                for (int s = 0; s <= steps; s++)
                {
                    float t = (float)s / steps;
                    Fill(new Rect(ax + dx * t - width * 0.5f, ay + dy * t - width * 0.5f, width, width), width * 0.5f, color);
                }
            }
        }

        /// <summary>
        /// Clearing the list makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (Texture2D tex in _textures) UnityEngine.Object.Destroy(tex);
            _textures.Clear();
        }
    }
}
