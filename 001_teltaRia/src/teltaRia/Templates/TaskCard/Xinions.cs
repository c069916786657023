/*
 * Adds fluent helpers: Clone and Set for building styles in chained calls, and a Remove that takes
 * a condition for observable collections.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace teltaRia.Templates.TaskCard
{
    public static class Xinions
    {
        public static Style Clone(this Style _style)
        {
            // The copy has no setters of its own and inherits the original through BasedOn, so
            // setters added to the copy leave the original unchanged.
            return new Style(_style.TargetType)
            {
                BasedOn = _style
            };
        }

        public static Style Set<T>(this Style _style, BindableProperty property, T value)
        {
            // Returns the same instance it changed, which allows chains such as
            // style.Clone().Set(Label.FontSizeProperty, 12).
            _style.Setters.Add(new Setter { Property = property, Value = value });
            return _style;
        }
    }

    public static class ExtensionMethods
    {
        public static int Remove<T>(this ObservableCollection<T> coll, System.Func<T, bool> condition)
        {

            // Copies the matches to a list first, because removing from the collection while
            // enumerating it would throw. Each removal raises its own change event, and the number
            // of removed items is returned.
            var itemsToRemove = coll.Where(condition).ToList();
            foreach (var itemToRemove in itemsToRemove)
            {
                coll.Remove(itemToRemove);
            }

            return itemsToRemove.Count;
        }
    }
}
