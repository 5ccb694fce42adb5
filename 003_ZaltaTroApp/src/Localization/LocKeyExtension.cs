namespace ZaltaTro.App.Localization;

using System;
using System.Windows;
using System.Windows.Markup;
using ZaltaTro.Core.Localization;

/// <summary>Static markup extension resolving XAML keys via the process-wide catalog.</summary>
[MarkupExtensionReturnType(typeof(string))]
public class LocKeyExtension : MarkupExtension
{
    private readonly string _key;

    public LocKeyExtension(string key)
    {
        _key = key;
    }

    /// <summary>Process-wide catalog wired by the shell before DI resolves view models.</summary>
    public static LocaleCatalog? Catalog { get; set; }

    /// <summary>
    /// Process-wide registry of live framework properties to re-lookup on a culture switch.
    /// Wired by the shell alongside <see cref="Catalog"/>. When null, lookups fall back to
    /// the one-shot, non-registering resolution.
    /// </summary>
    public static LocalizedValueRegistry? Registry { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // With no catalog the raw key is shown, the same fallback as the tab's L helper.
        var resolved = Catalog?.Get(_key) ?? _key;
        if (Catalog is null || Registry is null)
            return resolved;

        // Only a live dependency property on a dependency object can be set again later; templates
        // and other targets get a one-shot string.
        if (serviceProvider?.GetService(typeof(IProvideValueTarget)) is not IProvideValueTarget target)
            return resolved;

        if (target.TargetObject is not DependencyObject dependencyObject)
            return resolved;

        if (target.TargetProperty is not DependencyProperty property)
            return resolved;

        // The setter captures the property, so a refresh writes the new text straight into the
        // same property it was first resolved for.
        Registry.Register(dependencyObject, _key, (registered, refreshedValue) =>
            ((DependencyObject)registered).SetValue(property, refreshedValue));

        return resolved;
    }

    /// <summary>
    /// Re-resolves the current value for every live registered binding. Call this from
    /// your locale switcher right after <see cref="LocaleCatalog.SetActive"/> so markup that
    /// rendered in the previous language repaints in the new one.
    /// Returns 0 when no catalog/registry is wired.
    /// </summary>
    public static int RefreshRegisteredValues()
    {
        // Returns the registry's count of refreshed values, or 0 when either static is unset, so
        // callers need no null checks.
        return Catalog is not null && Registry is not null
            ? Registry.RefreshAll(Catalog)
            : 0;
    }
}
