/*
 * Builds a pill-shaped switch from two nested Borders: a track with a knob inside. Track
 * background changes fade over 220 ms. Knob render-transform changes ease out over 220 ms. Both
 * parts are registered in a name scope on the track, and all four brushes are bound to resource
 * keys, so theme changes restyle them.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TalriRia.Views.Sites.Groups;

/// <summary>
/// Визуально: трек 49×22 с закруглёнными краями (pill), внутри слайдер 28.5×17,
/// верхний край слайдера на 2.5px ниже верхней грани трека.
/// Тень слайдера: 0 1 3 0 #33000000 (px). Анимации: transform 0.22s CubicEaseOut, background 0.22s.
/// </summary>
public partial class Group01 : UserControl
{
    private static Control BuildSwitchTrack()
    {
        // Corner radius 11 is half the 22 height, which gives fully rounded ends.
        var track = new Border
        {
            Name = "track",
            Width = 49,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1),
            Transitions = new Transitions
            {
                new BrushTransition
                {
                    Property = Border.BackgroundProperty,
                    Duration = TimeSpan.FromMilliseconds(220)
                }
            }
        };

        // The inner height is 22 minus 2 for the borders, so 20. Centering the 17-high knob leaves
        // 1.5 above it, plus the 1 border, which puts it 2.5 from the top. The left margin of 1.5
        // plus the border also puts it 2.5 from the left edge.
        var knob = new Border
        {
            Name = "knob",
            Width = 28.5,
            Height = 17,
            CornerRadius = new CornerRadius(8.5),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(1.5, 0, 0, 0),
            BoxShadow = BoxShadows.Parse("0 1 3 0 #33000000"),
            Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(220),
                    Easing = new CubicEaseOut()
                }
            }
        };

        track.Child = knob;

        // The scope lets code find "track" and "knob" by name starting from the returned track.
        var scope = new NameScope();
        scope.Register("track", track);
        scope.Register("knob", knob);
        NameScope.SetNameScope(track, scope);

        // Resource observables resolve the keys through the tree and push new brushes when the
        // resources change.
        track.Bind(Border.BackgroundProperty, track.GetResourceObservable("SwitchTrackOff"));
        track.Bind(Border.BorderBrushProperty, track.GetResourceObservable("SwitchRing"));
        knob.Bind(Border.BackgroundProperty, knob.GetResourceObservable("SwitchKnob"));
        knob.Bind(Border.BorderBrushProperty, knob.GetResourceObservable("KnobRing"));

        return track;
    }
}
