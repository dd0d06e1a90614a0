// Stand-in for the ModernWpf UI library (ModernWpf.Controls.Primitives): a flyout attached to an element.
using System.Windows;

namespace ModernWpf.Controls.Primitives;

public abstract class FlyoutBase : DependencyObject
{
    public static readonly DependencyProperty AttachedFlyoutProperty =
        DependencyProperty.RegisterAttached("AttachedFlyout", typeof(FlyoutBase), typeof(FlyoutBase));

    public static FlyoutBase GetAttachedFlyout(FrameworkElement element) => (FlyoutBase)element.GetValue(AttachedFlyoutProperty);
    public static void SetAttachedFlyout(FrameworkElement element, FlyoutBase value) => element.SetValue(AttachedFlyoutProperty, value);

    public static void ShowAttachedFlyout(FrameworkElement element) => GetAttachedFlyout(element)?.ShowAt(element);

    public bool IsOpen { get; private set; }
    /// <summary>
    /// Only sets IsOpen here; ModernWpf would open the flyout's popup at the target.
    /// </summary>
    public virtual void ShowAt(FrameworkElement placementTarget) => IsOpen = true;
    public virtual void Hide() => IsOpen = false;
}
