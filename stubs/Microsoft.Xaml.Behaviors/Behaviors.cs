/*
 * Stand-in for the Microsoft.Xaml.Behaviors library: a Behavior<T> attaches to one element through
 * the Interaction.Behaviors attached collection, with OnAttached/OnDetaching as its hooks.
 * Behaviours are Freezables in a Freezable collection so that their bindings find the element's tree.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors
{
    public abstract class Behavior : Freezable
    {
        public DependencyObject? AssociatedObjectBase { get; private set; }

        public void Attach(DependencyObject element)
        {
            AssociatedObjectBase = element;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            AssociatedObjectBase = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType())!;
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected T AssociatedObject => (T)AssociatedObjectBase!;
    }

    /// <summary>The behaviours of one element: adding one attaches it, removing one detaches it.</summary>
    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        protected override Freezable CreateInstanceCore() => new BehaviorCollection();
    }

    public static partial class Interaction
    {
        private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (obj.GetValue(BehaviorsProperty) is not BehaviorCollection behaviors)
            {
                behaviors = new BehaviorCollection();
                obj.SetValue(BehaviorsProperty, behaviors);
                ((INotifyCollectionChanged)behaviors).CollectionChanged += (_, e) =>
                {
                    foreach (Behavior old in e.OldItems ?? Array.Empty<Behavior>())
                    {
                        old.Detach();
                    }

                    foreach (Behavior added in e.NewItems ?? Array.Empty<Behavior>())
                    {
                        added.Attach(obj);
                    }
                };
            }

            return behaviors;
        }
    }
}
