using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace Privilix.Contacts.App.Services;

/// <summary>The app's few entrance animations; none runs when Windows has animations switched off.</summary>
public static class Motion
{
    /// <summary>False when Windows' "Animation effects" is off.</summary>
    public static bool Enabled => new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;

    /// <summary>Brings a panel's children in one after another, <paramref name="ms"/> apart, after <paramref name="offset"/> ms.</summary>
    public static void Stagger(Panel panel, int ms = 60, int offset = 0)
    {
        for (var i = 0; i < panel.Children.Count; i++) Enter(panel.Children[i], offset + i * ms);
    }

    /// <summary>Fades an element in while it rises <paramref name="y"/> pixels, after <paramref name="delay"/> ms.</summary>
    public static void Enter(UIElement element, int delay = 0, double y = 12)
    {
        if (!Enabled) return;
        var move = element.RenderTransform as TranslateTransform ?? new TranslateTransform();
        element.RenderTransform = move;
        Run(delay, (element, "Opacity", 0, 1), (move, "Y", y, 0));
    }

    /// <summary>A small bounce, to draw the eye to an element that changed.</summary>
    public static void Pop(UIElement element)
    {
        if (!Enabled) return;
        var scale = new ScaleTransform { CenterX = element.ActualSize.X / 2, CenterY = element.ActualSize.Y / 2 };
        element.RenderTransform = scale;
        Run(0, (scale, "ScaleX", 0.9, 1), (scale, "ScaleY", 0.9, 1));
    }

    private static void Run(int delay, params (DependencyObject Target, string Property, double From, double To)[] parts)
    {
        var story = new Storyboard { BeginTime = TimeSpan.FromMilliseconds(delay) };
        foreach (var (target, property, from, to) in parts)
        {
            var animation = new DoubleAnimation
            {
                From = from, To = to, Duration = TimeSpan.FromMilliseconds(320),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, property);
            story.Children.Add(animation);
        }
        story.Begin();
    }
}
