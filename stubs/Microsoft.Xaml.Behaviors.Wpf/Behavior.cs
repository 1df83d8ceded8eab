// Stand-in for Microsoft.Xaml.Behaviors' Behavior: an object attached to one element, told when it is attached and detached.
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

/// <summary>
/// Unlike the library's Behavior, which derives from Animatable and implements IAttachedObject,
/// this one is a plain DependencyObject with no Changed event or cloning.
/// </summary>
public abstract class Behavior : DependencyObject
{
    private readonly Type _associatedType;

    protected Behavior(Type associatedType)
    {
        _associatedType = associatedType;
    }

    public DependencyObject? AssociatedObject { get; private set; }

    public void Attach(DependencyObject dependencyObject)
    {
        if (ReferenceEquals(dependencyObject, AssociatedObject))
        {
            return;
        }

        if (AssociatedObject != null)
        {
            throw new InvalidOperationException("A behavior can be attached to one object only.");
        }

        if (!_associatedType.IsInstanceOfType(dependencyObject))
        {
            throw new InvalidOperationException($"{GetType().Name} can only be attached to a {_associatedType.Name}.");
        }

        AssociatedObject = dependencyObject;
        OnAttached();
    }

    public void Detach()
    {
        if (AssociatedObject == null)
        {
            return;
        }

        OnDetaching();
        AssociatedObject = null;
    }

    protected virtual void OnAttached()
    {
    }

    protected virtual void OnDetaching()
    {
    }
}

public abstract class Behavior<T> : Behavior where T : DependencyObject
{
    protected Behavior() : base(typeof(T))
    {
    }

    protected new T AssociatedObject => (T)base.AssociatedObject!;
}
