/*
 * Shows a vertical stack of views, one per object in a bindable list, each built by a broker.
 * Assigning the list rebuilds all views, then a change handler inserts or removes views at
 * matching positions, or clears them all.
 */
namespace Ignition.EtoViews
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Linq.Expressions;
    using Common;
    using Eto.Forms;
    using Core;

    /// <summary>
    /// Items hides StackLayout's own Items, so base.Items is the view list and Items the data list.
    /// </summary>
    public class TemplateControl: StackLayout, INotifyPropertyChanged
    {
        private ObservableCollection<object> _Controls;

        public ObservableCollection<object> Items
        {
            // Created on first read, so the getter never returns null, even after null is
            // assigned.
            get { return _Controls ?? (_Controls = new ObservableCollection<object>()); }
            set
            {
                _Controls = value;
                UpdateViewFromCollection();
                NotifyPropertyChanged(() => this.Controls);
            }
        }

        protected IPlatformBroker Broker { get; set; }

        public TemplateControl()
        {
            Broker = DILocator.Instance.One<IPlatformBroker>();
            HorizontalContentAlignment = HorizontalAlignment.Center;
            VerticalContentAlignment = VerticalAlignment.Center;
        }

        protected void UpdateViewFromCollection()
        {
            // Views are cleared first, then rebuilt one per data item in list order.
            base.Items.Clear();

            ((IEnumerable<object>)Items).Select(n => Broker.CreateWindowFor(n, true)).Select(n => new StackLayoutItem(n as Control)).ForEach(base.Items.Add);

            Items.CollectionChanged += (sender, e) =>
            {
                // The collection was cleared
                if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    base.Items.Clear();
                }

                // An item was removed from the collection (first, so that a replaced item's view
                // goes before its new one takes its place)
                if (e.OldItems != null && e.OldItems.Count > 0)
                {
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        base.Items.RemoveAt(e.OldStartingIndex + i);
                    }
                }

                // An item was added to the collection
                if (e.NewItems != null && e.NewItems.Count > 0)
                {
                    var newItemEnumerator = e.NewItems.GetEnumerator();
                    var counter = 0;
                    while (newItemEnumerator.MoveNext())
                    {
                        var item = Broker.CreateWindowFor(newItemEnumerator.Current, true);

                        // New views take consecutive positions from the start index, so two items
                        // added at 2 land at 2 and 3.
                        base.Items.Insert(e.NewStartingIndex + counter, new StackLayoutItem(item as Control));
                        counter++;
                    }
                }
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            // Copied to a local so the null check and the call use the same delegate.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void NotifyPropertyChanged<T>(Expression<Func<T>> expression)
        {
            // Takes the lambda body's member name, so () => this.Controls gives "Controls"; a
            // non-member body throws on the cast.
            var memberName = ((MemberExpression)expression.Body).Member.Name;
            NotifyPropertyChanged(memberName);
        }
    }
}
