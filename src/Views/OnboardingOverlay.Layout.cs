using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalriRia.Views;

public partial class OnboardingOverlay : UserControl
{
    /// Loads the markup, creates the frame timer and clock, and hangs the code's transforms on the
    /// elements they move.
    public OnboardingOverlay()
    {
        InitializeComponent();
        _clock = new Stopwatch();
        _tick = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        _tick.Tick += OnFrame;

        PagerStrip.RenderTransform = _pagerT;
        HeroIllu.RenderTransform = Group(_heroIlluS, _heroIlluT);
        HeroImgOff.RenderTransform = _heroOffS;
        HeroImgOn.RenderTransform = _heroOnS;
        HeroKnob.RenderTransform = Group(_knobS, _knobT);
        HeroSpinner.RenderTransform = _spinR;
        Text0.RenderTransform = _heroTextT;
        Footer.RenderTransform = _footerT;
        Cta.RenderTransform = _ctaS;
        SkipBtn.RenderTransform = _skipS;
        SourcePill.RenderTransform = _pillS;
        Reply.RenderTransform = _replyS;
        Msg1.RenderTransform = Group(_msg1S, _msg1T);
        Msg2.RenderTransform = Group(_msg2S, _msg2T);
        var chips = Chips();
        for (int i = 0; i < chips.Length; i++)
        {
            _chipS[i] = new ScaleTransform();
            _chipT[i] = new TranslateTransform();
            chips[i].RenderTransform = Group(_chipS[i], _chipT[i]);
        }
        var dots = ((Panel)Typing.Child!).Children;
        for (int i = 0; i < _dotS.Length; i++)
        {
            _dotS[i] = new ScaleTransform();
            dots[i].RenderTransform = _dotS[i];
        }

        // A press on the demo switch must not start a pager drag: the pager would capture the
        // pointer and the switch would never see its release.
        HeroTrack.PointerPressed += (_, e) => e.Handled = true;
    }

    private static void Fit(Grid page, Viewbox illu, Control text) => ApplyPageSize(page, illu, text);

    private static double TextWidthPx(string text, FontFamily font, FontWeight weight, double size) =>
        MaxLine(text, font, weight, size);
}
