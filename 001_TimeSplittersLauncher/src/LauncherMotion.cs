/*
 * Runs looping decorative animations on a WPF window: two rotating rings, slow background and
 * artwork drift, and a one-time opacity fade-in when the window loads. Window, stage, menu and
 * system-setting events all lead to Refresh, which chooses between three states. When motion is
 * not allowed, every clock is removed; when it is allowed but the screen is quiet, clocks are
 * paused; otherwise they are started or resumed. The Loop records let Refresh pause and resume
 * each clock, and let Stop detach it. Verify runs these clocks off-screen and checks that they
 * advance, pause and are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace TimeSplitters.Launcher {
public sealed class LauncherMotion
{
    /// <summary>
    /// Holds a clock together with the object and property it drives, so Stop can detach exactly
    /// what Animate attached.
    /// </summary>
    sealed class Loop { public Animatable Target; public DependencyProperty Property; public AnimationClock Clock; }

    readonly Window window;
    readonly Grid stage, aperture;
    readonly Image backdrop, art, logo;
    readonly GameChannelMenu channels;
    readonly List<Loop> loops = new List<Loop>();
    readonly List<RotateTransform> rotations = new List<RotateTransform>();
    /// <summary>
    /// closed stays true once the window closes, so every later Refresh does nothing.
    /// </summary>
    bool enabled = true, started, closed, paused;
    readonly TranslateTransform backDrift = new TranslateTransform(), artDrift = new TranslateTransform();
    /// <summary>
    /// Each element is paired with the opacity it had at construction, which becomes the end value
    /// of its fade-in.
    /// </summary>
    readonly List<Tuple<UIElement, double>> fades = new List<Tuple<UIElement, double>>();

    /// <summary>
    /// Setting the same value returns early, so Refresh runs only on a real change.
    /// </summary>
    public bool Enabled { get { return enabled; } set { if (enabled == value) return; enabled = value; Refresh(); } }
    public bool Paused { get { return paused; } set { if (paused == value) return; paused = value; Refresh(); } }

    public LauncherMotion(Window owner, Grid home, Grid rings, Image background, Image keyart, Image title, GameChannelMenu selector)
    {
        window = owner; stage = home; aperture = rings; backdrop = background; art = keyart; logo = title; channels = selector;
        var backGroup = new TransformGroup();
        // The group applies its children in order, so the backdrop is scaled by 3.5% about its
        // centre first and then shifted by the drift offsets.
        backGroup.Children.Add(new ScaleTransform(1.035, 1.035));
        backGroup.Children.Add(backDrift);
        backdrop.RenderTransformOrigin = new Point(0.5, 0.5);
        backdrop.RenderTransform = backGroup;
        art.RenderTransform = artDrift;
        var ellipses = aperture.Children.OfType<Ellipse>().ToArray();
        // At most the first two ellipse children, in child order, get a rotation; any further
        // ellipses stay static.
        for (int i = 0; i < 2 && i < ellipses.Length; i++)
        {
            var ellipse = ellipses[i];
            ellipse.RenderTransformOrigin = new Point(0.5, 0.5);
            var turn = new RotateTransform();
            ellipse.RenderTransform = turn;
            rotations.Add(turn);
            if (i == 1) ellipse.StrokeDashArray = new DoubleCollection { 24, 7, 1, 9 };
            ellipse.CacheMode = new BitmapCache();
        }
        fades.Add(Tuple.Create<UIElement,double>(backdrop, backdrop.Opacity));
        fades.Add(Tuple.Create<UIElement,double>(art, art.Opacity));
        fades.Add(Tuple.Create<UIElement,double>(aperture, aperture.Opacity));
        fades.Add(Tuple.Create<UIElement,double>(logo, logo.Opacity));
        window.Loaded += (s,e) =>
        {
            // Refresh runs before the fades, so the loops may already be running while the artwork
            // fades in.
            Refresh();
            if (Allowed) foreach (var pair in fades)
            {
                var fade = new DoubleAnimation(0,pair.Item2,TimeSpan.FromMilliseconds(850));
                // With Stop fill, opacity goes back to its base value after 850 ms, and that base
                // value is the same one the fade ends on.
                fade.FillBehavior = FillBehavior.Stop;
                fade.EasingFunction = new SineEase{EasingMode=EasingMode.EaseOut};
                Timeline.SetDesiredFrameRate(fade,30);
                pair.Item1.BeginAnimation(UIElement.OpacityProperty,fade);
            }
        };
        window.StateChanged += (s,e)=>Refresh();
        window.IsVisibleChanged += (s,e)=>Refresh();
        stage.IsEnabledChanged += (s,e)=>Refresh();
        channels.OpenChanged += Refresh;
        SystemParameters.StaticPropertyChanged += PreferencesChanged;
        // Setting closed first stops Refresh from restarting anything. The handler on the static
        // SystemParameters event is removed here because a static event keeps its subscribers
        // alive.
        window.Closed += (s,e)=>{closed=true;SystemParameters.StaticPropertyChanged-=PreferencesChanged;channels.OpenChanged-=Refresh;Stop();};
    }
    /// <summary>
    /// If this is false, all motion is removed by Stop; Quiet only pauses the clocks.
    /// </summary>
    bool Allowed { get { return enabled && SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast; } }
    bool Quiet { get { return paused || !window.IsVisible || window.WindowState==WindowState.Minimized || !stage.IsEnabled || channels.IsOpen; } }
    void PreferencesChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName=="ClientAreaAnimation" || e.PropertyName=="HighContrast") Refresh();
    }

    void Animate(Animatable target, DependencyProperty property, double from, double to, double seconds, bool reverse)
    {
        // Drifts reverse back and forth. For example, the backdrop's X goes from -6 to 6 over 32 s
        // and back, a 64 s cycle. Rotations restart from their from value on each repeat.
        var animation = new DoubleAnimation(from,to,TimeSpan.FromSeconds(seconds)) { AutoReverse = reverse, RepeatBehavior = RepeatBehavior.Forever };
        if (reverse) animation.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
        Timeline.SetDesiredFrameRate(animation, 30);
        // A controllable clock is needed so Refresh and Verify can pause, resume, seek and remove
        // it.
        var clock = (AnimationClock)animation.CreateClock(true);
        target.ApplyAnimationClock(property, clock);
        loops.Add(new Loop { Target=target, Property=property, Clock=clock });
    }
    void Start()
    {
        if (started || closed) return;
        started = true;
        // The first ring turns clockwise at 4° per second (360° over 90 s), and the second turns
        // counter-clockwise at 3° per second.
        for (int i=0;i<rotations.Count;i++) Animate(rotations[i], RotateTransform.AngleProperty, 0, i==0 ? 360 : -360, i==0 ? 90 : 120, false);
        Animate(backDrift, TranslateTransform.XProperty, -6, 6, 32, true);
        Animate(backDrift, TranslateTransform.YProperty, -3, 3, 41, true);
        Animate(artDrift, TranslateTransform.XProperty, -3, 3, 37, true);
        Animate(artDrift, TranslateTransform.YProperty, 1, -2, 43, true);
    }
    void Stop()
    {
        foreach (var loop in loops)
        {
            // Detaching the clock returns the property to its base value, so the rings go back to
            // angle 0 and the drifts to offset 0.
            loop.Target.ApplyAnimationClock(loop.Property, null);
            loop.Clock.Controller.Remove();
        }
        loops.Clear();
        started=false;
        // Clearing the fades shows each element at its full base opacity instead of partway
        // through a fade.
        foreach (var pair in fades) pair.Item1.BeginAnimation(UIElement.OpacityProperty, null);
    }
    public void Refresh()
    {
        if (closed) return;
        if (!Allowed) { Stop(); return; }
        // Start is skipped while the screen is quiet, so clocks are first created on the first
        // non-quiet Refresh.
        if (!started && !Quiet) Start();
        foreach (var loop in loops)
        {
            if (Quiet) loop.Clock.Controller.Pause();
            else loop.Clock.Controller.Resume();
        }
        // When the screen is quiet, any running fade-in is dropped so the element is left at its
        // base opacity.
        if (Quiet) foreach (var pair in fades) pair.Item1.BeginAnimation(UIElement.OpacityProperty, null);
    }
    public string Verify(Action<string> render)
    {
        if (!Allowed) return "Motion disabled by Windows animation/high-contrast preference; static layout retained.";
        window.WindowStartupLocation=WindowStartupLocation.Manual;
        // The window is placed off-screen and shown without taking focus, so the clocks can tick
        // and render without being seen.
        window.Left=-20000; window.Top=-20000; window.ShowActivated=false; window.Show();
        foreach (var pair in fades) pair.Item1.BeginAnimation(UIElement.OpacityProperty, null);
        Start();
        foreach (var loop in loops)
        {
            loop.Clock.Controller.Begin();
            // SeekAlignedToLastTick applies immediately, so the render that follows sees the start
            // frame.
            loop.Clock.Controller.SeekAlignedToLastTick(TimeSpan.Zero, TimeSeekOrigin.BeginTime);
        }
        render("motion-start");
        double before=rotations[0].Angle;
        foreach (var loop in loops) loop.Clock.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(18), TimeSeekOrigin.BeginTime);
        render("motion-later");
        // After seeking to 18 s, the first ring should be at 72° (4° per second), so a change of
        // less than 1° means its clock did not move.
        if (Math.Abs(rotations[0].Angle-before) < 1) throw new Exception("Decorative animation clock did not advance.");
        foreach (var loop in loops) loop.Clock.Controller.Pause();
        DispatcherFrame frame=new DispatcherFrame();
        var tick=new DispatcherTimer { Interval=TimeSpan.FromMilliseconds(60) };
        tick.Tick += (s,e)=>{tick.Stop();frame.Continue=false;};
        // A nested dispatcher frame is pumped for about 60 ms so the pause requests are processed
        // before IsPaused is checked.
        tick.Start(); Dispatcher.PushFrame(frame);
        if (loops.Any(l=>!l.Clock.IsPaused)) throw new Exception("Motion pause failed.");
        // This setter calls Refresh, which sees Allowed as false and calls Stop, so the loops must
        // be empty and the angle back at 0.
        Enabled=false;
        if (loops.Count!=0 || Math.Abs(rotations[0].Angle) > .001) throw new Exception("Disabling motion did not restore static layout.");
        render("motion-off");
        return "Motion clocks advanced, paused and removed correctly. Three animation-phase snapshots rendered.";
    }
}
}
