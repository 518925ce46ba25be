/*
 * Stand-in for the Microsoft.Xaml.Behaviors library: a Behavior<T> attaches to one element through
 * the Interaction.Behaviors attached collection, with OnAttached/OnDetaching as its hooks.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors
{
    public abstract class Behavior : DependencyObject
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
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected T AssociatedObject => (T)AssociatedObjectBase!;
    }

    /// <summary>The behaviours of one element: adding one attaches it, removing one detaches it.</summary>
    public sealed class BehaviorCollection : ObservableCollection<Behavior>
    {
        internal DependencyObject? Owner { get; set; }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            if (Owner is null)
            {
                return;
            }

            foreach (Behavior old in e.OldItems ?? Array.Empty<Behavior>())
            {
                old.Detach();
            }

            foreach (Behavior added in e.NewItems ?? Array.Empty<Behavior>())
            {
                added.Attach(Owner);
            }
        }
    }

    public static partial class Interaction
    {
        private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (obj.GetValue(BehaviorsProperty) is not BehaviorCollection behaviors)
            {
                behaviors = new BehaviorCollection { Owner = obj };
                obj.SetValue(BehaviorsProperty, behaviors);
            }

            return behaviors;
        }
    }
}
