/*
 * Runs short opacity, slide and scale animations on WPF elements, and when the OS client-area
 * animation setting is off it either applies the end state at once or leaves the element as it is.
 * PrepareEnter is meant to run before Enter: it hides the element only when animations are on, so
 * that Enter can fade it in from zero, and with animations off Enter just sets full opacity.
 * Enter, Pop and SlideIn all move the element through one TranslateTransform obtained by
 * Translate. Breathe uses a ScaleTransform instead, and because an element has a single
 * RenderTransform, these two kinds of effect replace each other's transform.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BeldeMex;

/// Переиспользуемые, тихие (restraint) анимации интерфейса. Fallback:
/// при отключённых анимациях ОС (SystemParameters.ClientAreaAnimation == false)
/// каждый эффект применяет конечное состояние сразу, без таймлайна.
internal static class Motion
{
    /// <summary>
    /// A per-element flag that marks a running breathe animation, so that repeated Breathe(on)
    /// calls do not restart it.
    /// </summary>
    private static readonly DependencyProperty BreathingProperty =
        DependencyProperty.RegisterAttached("Breathing", typeof(bool), typeof(Motion), new PropertyMetadata(false));

    /// <summary>
    /// Each easing function is frozen so that one shared instance can serve every animation this
    /// class creates.
    /// </summary>
    private static readonly IEasingFunction EaseOut = Freeze(new CubicEase { EasingMode = EasingMode.EaseOut });
    private static readonly IEasingFunction EaseInOut = Freeze(new SineEase { EasingMode = EasingMode.EaseInOut });

    /// <summary>
    /// This is read on every call, so a change to the OS setting applies from the next effect
    /// onward.
    /// </summary>
    private static bool Enabled => SystemParameters.ClientAreaAnimation;

    private static IEasingFunction Freeze(EasingFunctionBase ease)
    {
        ease.Freeze();
        return ease;
    }

    /// <summary>
    /// If the element has no transform, has a frozen one, or has a different transform type, that
    /// transform is replaced by a new TranslateTransform.
    /// </summary>
    private static TranslateTransform Translate(UIElement element)
    {
        // существующий непромороженный transform переиспользуется; replacement —
        // всегда новый независимый экземпляр (не общий статический единственный)
        if (element.RenderTransform is TranslateTransform { IsFrozen: false } owned)
        {
            return owned;
        }
        var fresh = new TranslateTransform();
        element.RenderTransform = fresh;
        return fresh;
    }

    /// Скрыть до анимированного показа (только при включённых анимациях ОС).
    public static void PrepareEnter(UIElement element)
    {
        if (Enabled)
        {
            element.Opacity = 0;
        }
    }

    /// Плавный вход: проявление + короткий выезд снизу.
    public static void Enter(UIElement element)
    {
        if (!Enabled)
        {
            element.Opacity = 1;
            return;
        }

        // Over 520 ms the element fades from 0 to 1 and rises 14 units into place.
        var duration = new Duration(TimeSpan.FromMilliseconds(520));
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, duration) { EasingFunction = EaseOut });
        var translate = Translate(element);
        translate.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(14, 0, duration) { EasingFunction = EaseOut });
    }

    /// Короткая поп-анимация отдельного элемента (без постоянных скачков).
    public static void Pop(UIElement element)
    {
        if (!Enabled)
        {
            return;
        }
        // This uses the same fade as Enter but is shorter and smaller: 220 ms and a 4-unit rise.
        var duration = new Duration(TimeSpan.FromMilliseconds(220));
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, duration) { EasingFunction = EaseOut });
        var translate = Translate(element);
        translate.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(4, 0, duration) { EasingFunction = EaseOut });
    }

    /// Плавный выезд снизу (элемент уже в видимом состоянии).
    public static void SlideIn(UIElement element, double fromY)
    {
        if (!Enabled)
        {
            return;
        }
        // Only the position is animated and opacity is left untouched. A positive fromY starts the
        // element below its place, and a negative one starts it above.
        var translate = Translate(element);
        translate.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(fromY, 0, TimeSpan.FromMilliseconds(320)) { EasingFunction = EaseOut });
    }

    /// Дыхание 107%, два цикла и затем спокойное состояние (CTA).
    public static void Breathe(UIElement element, bool on)
    {
        // существующий непромороженный ScaleTransform переиспользуется,
        // иначе элементу назначается новый
        if (element.RenderTransform is not ScaleTransform scale || scale.IsFrozen)
        {
            // Centring the origin makes the element grow outward on every side instead of from its
            // top-left corner.
            scale = new ScaleTransform(1, 1);
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            element.RenderTransform = scale;
        }
        // ReadLocalValue returns DependencyProperty.UnsetValue when the flag was never set or has
        // been cleared, so only a stored true counts as breathing.
        var current = element.ReadLocalValue(BreathingProperty);
        var breathing = current is true;
        // With OS animations off, an on request starts nothing, but a breathe that is already
        // running still falls through to the stop branch below.
        if (on && Enabled)
        {
            if (!breathing)
            {
                // One cycle is 1.6 s up and 1.6 s back because of AutoReverse. Two repeats make
                // 6.4 s in all, and then FillBehavior.Stop drops the animated value so the scale
                // returns to 1.
                var grow = new DoubleAnimation(1, 1.07, TimeSpan.FromSeconds(1.6))
                {
                    AutoReverse = true,
                    RepeatBehavior = new RepeatBehavior(2),
                    EasingFunction = EaseInOut,
                    // по окончании масштаб возвращается к исходному
                    FillBehavior = FillBehavior.Stop
                };
                // Clearing the flag when the animation finishes lets a later Breathe(on) start a
                // fresh animation.
                grow.Completed += (_, _) => element.ClearValue(BreathingProperty);
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
                element.SetValue(BreathingProperty, true);
            }
        }
        else if (breathing)
        {
            // Passing null removes the animation, and the scale drops back to its base value of 1.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            element.ClearValue(BreathingProperty);
        }
    }
}
