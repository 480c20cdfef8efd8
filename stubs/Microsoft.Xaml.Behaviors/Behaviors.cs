// Stand-in for Microsoft's Behaviors library (Microsoft.Xaml.Behaviors.Wpf, not served here):
// Interaction.GetBehaviors keeps a collection per object; a behavior added to it attaches to that object.
using System.Collections.ObjectModel;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class Behavior
    {
        public DependencyObject AssociatedObject { get; private set; }

        public void Attach(DependencyObject obj)
        {
            AssociatedObject = obj;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    public class BehaviorCollection : Collection<Behavior>
    {
        readonly DependencyObject _Owner;

        public BehaviorCollection(DependencyObject owner)
        {
            _Owner = owner;
        }

        protected override void InsertItem(int index, Behavior item)
        {
            base.InsertItem(index, item);
            item.Attach(_Owner);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Detach();
            base.RemoveItem(index);
        }
    }

    public static class Interaction
    {
        static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (!(obj.GetValue(BehaviorsProperty) is BehaviorCollection behaviors))
            {
                obj.SetValue(BehaviorsProperty, behaviors = new BehaviorCollection(obj));
            }
            return behaviors;
        }
    }
}
