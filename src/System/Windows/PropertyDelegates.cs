namespace System.Windows
{
    /// <summary>
    /// Called after a property's value on d was set or cleared.
    /// </summary>
    public delegate void PropertyInvalidatedCallback(DependencyObject d);

    /// <summary>
    /// Answers GetValue for d in place of the local value and the default.
    /// </summary>
    public delegate object GetValueOverride(DependencyObject d);

    /// <summary>
    /// Takes a validated value given to SetValue on d in place of the local store.
    /// </summary>
    public delegate void SetValueOverride(DependencyObject d, object value);

    /// <summary>
    /// Reads d's local value from storage outside d; UnsetValue.Instance means none.
    /// </summary>
    public delegate object ReadLocalValueOverride(DependencyObject d);

    /// <summary>
    /// Writes d's local value to storage outside d; UnsetValue.Instance clears it.
    /// </summary>
    public delegate void WriteLocalValueOverride(DependencyObject d, object value);

    /// <summary>
    /// Answers whether a value is acceptable for a property, beyond its type.
    /// </summary>
    public delegate bool ValidateValueCallback(object value);

    /// <summary>
    /// Answers whether a Changed handler with this target is to be removed.
    /// </summary>
    public delegate bool MatchesProfilePredicate(object target);

    /// <summary>
    /// How ChangeableHelper.UseChangeable hands a value on, whatever its StatusOfNextUse asks.
    /// </summary>
    public enum ChangeableUsageOverride
    {
        NoOverride,
        ForceUnchangeable,
        PreferChangeableReference
    }

    /// <summary>
    /// How a Changeable is handed on when it is next used.
    /// </summary>
    public enum UseStatus
    {
        Unchangeable,
        ChangeableCopy,
        ChangeableReference
    }
}
