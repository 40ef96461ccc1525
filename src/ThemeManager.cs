/*
 * Switches windows between a light and a dark palette by walking each window's visual tree and
 * rewriting brushes on borders, text blocks, text boxes, buttons, check boxes and expanders. The
 * mode lives in a static flag that Set changes and Apply reads, so a dialog calling Apply on load
 * takes the mode last set. Borders, text blocks and buttons have their first-seen brushes
 * remembered, and Translate maps those to dark colours by brightness.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace InvoiceGoReceiver;

internal static class ThemeManager
{
    public static bool IsDark { get; private set; }

    private static Brush MakeBrush(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r, g, b));

    private static readonly Brush DarkCanvas = MakeBrush(19, 24, 33);
    private static readonly Brush DarkSurface = MakeBrush(30, 37, 49);
    private static readonly Brush DarkInk = MakeBrush(232, 238, 248);
    private static readonly Brush DarkMuted = MakeBrush(180, 195, 216);
    private static readonly Brush DarkStroke = MakeBrush(67, 80, 101);
    private static readonly Brush LightCanvas = MakeBrush(245, 247, 251);
    private static readonly Brush LightSurface = Brushes.White;
    private static readonly Brush LightInk = MakeBrush(29, 43, 67);
    private static readonly Brush LightMuted = MakeBrush(102, 116, 137);
    private static readonly Brush LightStroke = MakeBrush(225, 231, 240);

    // The original brushes of each control, captured the first time it is
    // recoloured, so every later switch starts from the control's own colours
    // rather than from whatever the previous switch wrote back in.
    private sealed class SavedBrushes
    {
        public Brush? Background, Foreground, Border;
    }

    /// <summary>
    /// Weak keys let recoloured controls be collected once their window is gone; GetValue runs its
    /// factory only on a control's first visit, so later switches start from the brushes captured
    /// then.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, SavedBrushes> Originals = new();

    public static void Set(bool dark, Window window)
    {
        IsDark = dark;
        Apply(window);
        Windows11Chrome.SetDark(window, dark);
    }

    public static void Apply(Window window)
    {
        // The window's own Background is set directly rather than remembered, because Recolor only
        // visits its descendants.
        window.Background = IsDark ? DarkCanvas : LightCanvas;
        Recolor(window);
        Windows11Chrome.SetDark(window, IsDark);
    }

    private static void Recolor(DependencyObject parent)
    {
        // Depth-first walk; the type checks are independent, and each child is recursed into after
        // its own brushes are set, so text blocks inside a button are recoloured too.
        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is Border border)
            {
                var original = Originals.GetValue(border, _ => new SavedBrushes
                {
                    Background = border.Background,
                    Border = border.BorderBrush
                });
                border.Background = IsDark ? Translate(original.Background, background: true) : original.Background;
                border.BorderBrush = IsDark ? DarkStroke : original.Border;
                if (!IsDark && border.TemplatedParent != null)
                {
                    // A border inside a control's template takes its brushes from that control,
                    // which may already be dark when they are captured, so light clears them and
                    // the template shows the control's own brushes again.
                    border.ClearValue(Border.BackgroundProperty);
                    border.ClearValue(Border.BorderBrushProperty);
                }
            }
            if (child is TextBlock text)
            {
                var original = Originals.GetValue(text, _ => new SavedBrushes { Foreground = text.Foreground });
                text.Foreground = IsDark ? Translate(original.Foreground, background: false) : original.Foreground;
            }
            // Text boxes take the fixed palette in both modes instead of remembered brushes.
            if (child is TextBox input)
            {
                input.Background = IsDark ? DarkSurface : LightSurface;
                input.Foreground = IsDark ? DarkInk : LightInk;
                input.BorderBrush = IsDark ? DarkStroke : LightStroke;
            }
            if (child is Button button)
            {
                // Buttons carrying a callback in Tag keep their own colours;
                // only their content is recoloured.
                if (button.Tag is Action) { Recolor(child); continue; }
                // Dark mode sends background and foreground through Translate and always uses
                // DarkStroke for the border; light mode writes the remembered brushes back.
                var original = Originals.GetValue(button, _ => new SavedBrushes
                {
                    Background = button.Background,
                    Foreground = button.Foreground,
                    Border = button.BorderBrush
                });
                button.Background = IsDark ? Translate(original.Background, background: true) : original.Background;
                button.Foreground = IsDark ? Translate(original.Foreground, background: false) : original.Foreground;
                button.BorderBrush = IsDark ? DarkStroke : original.Border;
            }
            if (child is CheckBox check)
            {
                check.Foreground = IsDark ? DarkInk : LightInk;
            }
            if (child is Expander expander)
            {
                expander.Foreground = IsDark ? DarkInk : LightInk;
            }
            Recolor(child);
        }
    }

    /// <summary>
    /// Only solid brushes are mapped; gradients and other brush types, and a null original, come
    /// back unchanged. White (255,255,255) passes the all-above-220 test and becomes DarkSurface,
    /// and a pale blue such as (215,225,250) fails it on red but passes the blue-dominant test with
    /// red above 210, so it becomes DarkSurface too.
    /// </summary>
    private static Brush Translate(Brush? original, bool background)
    {
        if (original is not SolidColorBrush solid) return original!;
        var c = solid.Color;
        if (background)
        {
            if (c.R > 220 && c.G > 220 && c.B > 220) return IsDark ? DarkSurface : LightSurface;
            if (c.B > c.R && c.B > c.G && c.R > 210) return IsDark ? DarkSurface : original!;
            return original!;
        }
        // Dark text such as (29,43,67) becomes DarkInk, light grey such as (190,190,190) becomes
        // DarkMuted, and a colour in neither band, such as (200,100,50), keeps its original brush.
        if (c.R < 140 && c.G < 150 && c.B < 160) return IsDark ? DarkInk : original!;
        if (c.R > 150 && c.G > 150 && c.B > 150) return IsDark ? DarkMuted : original!;
        return original!;
    }
}
