/*
 * Stand-in for the Microsoft.Xaml.Behaviors library: triggers. An EventTrigger put on an element
 * through Interaction.Triggers runs its actions when the element raises the named event; an
 * InvokeCommandAction runs a command, passing the event's arguments when PassEventArgsToCommand is
 * set. Triggers and actions are Freezables in Freezable collections so that their bindings find the
 * element's DataContext.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class TriggerAction : Freezable
    {
        protected internal abstract void Invoke(object? parameter);
    }

    public sealed class TriggerActionCollection : FreezableCollection<TriggerAction>
    {
        protected override Freezable CreateInstanceCore() => new TriggerActionCollection();
    }

    [ContentProperty(nameof(Actions))]
    public abstract class TriggerBase : Freezable
    {
        private static readonly DependencyProperty ActionsProperty = DependencyProperty.Register(
            "ShadowActions", typeof(TriggerActionCollection), typeof(TriggerBase));

        protected TriggerBase() => SetValue(ActionsProperty, new TriggerActionCollection());

        public TriggerActionCollection Actions => (TriggerActionCollection)GetValue(ActionsProperty);

        internal abstract void Attach(DependencyObject element);

        protected void InvokeActions(object? parameter)
        {
            foreach (TriggerAction action in Actions)
            {
                action.Invoke(parameter);
            }
        }
    }

    public class EventTrigger : TriggerBase
    {
        public string EventName { get; set; } = "Loaded";

        protected override Freezable CreateInstanceCore() => new EventTrigger();

        internal override void Attach(DependencyObject element)
        {
            EventInfo eventInfo = element.GetType().GetEvent(EventName)
                ?? throw new ArgumentException($"{element.GetType().Name} has no event {EventName}.");
            MethodInfo handler = typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance)!;
            eventInfo.AddEventHandler(element, Delegate.CreateDelegate(eventInfo.EventHandlerType!, this, handler));
        }

        private void OnEvent(object? sender, EventArgs e) => InvokeActions(e);
    }

    public sealed class TriggerCollection : FreezableCollection<TriggerBase>
    {
        protected override Freezable CreateInstanceCore() => new TriggerCollection();
    }

    public class InvokeCommandAction : TriggerAction
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
            nameof(Command), typeof(ICommand), typeof(InvokeCommandAction));

        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
            nameof(CommandParameter), typeof(object), typeof(InvokeCommandAction));

        public ICommand? Command
        {
            get => (ICommand?)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object? CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public bool PassEventArgsToCommand { get; set; }

        protected override Freezable CreateInstanceCore() => new InvokeCommandAction();

        protected internal override void Invoke(object? parameter)
        {
            object? argument = PassEventArgsToCommand ? parameter : CommandParameter;
            if (Command?.CanExecute(argument) ?? false)
            {
                Command.Execute(argument);
            }
        }
    }

    public static partial class Interaction
    {
        private static readonly DependencyProperty TriggersProperty = DependencyProperty.RegisterAttached(
            "ShadowTriggers", typeof(TriggerCollection), typeof(Interaction));

        public static TriggerCollection GetTriggers(DependencyObject obj)
        {
            if (obj.GetValue(TriggersProperty) is not TriggerCollection triggers)
            {
                triggers = new TriggerCollection();
                obj.SetValue(TriggersProperty, triggers);
                ((System.Collections.Specialized.INotifyCollectionChanged)triggers).CollectionChanged += (_, e) =>
                {
                    foreach (TriggerBase added in e.NewItems ?? Array.Empty<TriggerBase>())
                    {
                        added.Attach(obj);
                    }
                };
            }

            return triggers;
        }
    }
}
