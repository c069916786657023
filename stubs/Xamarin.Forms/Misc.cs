// Stand-in for Xamarin.Forms (styles, resources, triggers, visual states, XAML attributes, platform hooks, imported-only namespaces): headless object model, no rendering.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
    }

    public class Style
    {
        public Style(Type targetType)
        {
            TargetType = targetType;
        }

        public Type TargetType { get; private set; }
        public Style BasedOn { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
        internal void ApplyTo(BindableObject target)
        {
            if (BasedOn != null)
            {
                BasedOn.ApplyTo(target);
            }
            foreach (Setter setter in Setters)
            {
                if (setter.Property != null)
                {
                    target.SetStyleValue(setter.Property, setter.Value);
                }
            }
        }
    }

    public class ResourceDictionary : Dictionary<string, object>
    {
    }

    public abstract class TriggerBase : BindableObject
    {
        protected TriggerBase(Type targetType)
        {
            TargetType = targetType;
        }

        public Type TargetType { get; private set; }
        public IList<Setter> Setters { get; } = new List<Setter>();

        internal virtual void Attach(VisualElement element)
        {
        }
    }

    public sealed class DataTrigger : TriggerBase
    {
        readonly Dictionary<BindableProperty, object> saved = new Dictionary<BindableProperty, object>();
        INotifyPropertyChanged observed;
        VisualElement target;

        public DataTrigger(Type targetType) : base(targetType)
        {
        }

        public BindingBase Binding { get; set; }
        public object Value { get; set; }

        internal override void Attach(VisualElement element)
        {
            target = element;
            element.BindingContextChanged += (s, e) => Observe();
            Observe();
        }

        void Observe()
        {
            if (observed != null)
            {
                observed.PropertyChanged -= ContextChanged;
            }
            Binding binding = Binding as Binding;
            observed = (binding != null && binding.Source != null ? binding.Source : target.BindingContext) as INotifyPropertyChanged;
            if (observed != null)
            {
                observed.PropertyChanged += ContextChanged;
            }
            Evaluate();
        }

        void ContextChanged(object sender, PropertyChangedEventArgs e)
        {
            Evaluate();
        }

        void Evaluate()
        {
            Binding binding = Binding as Binding;
            if (binding == null)
            {
                return;
            }
            object source = binding.Source ?? target.BindingContext;
            object value = source == null ? null : binding.Evaluate(source);
            bool matches = Equals(value, Value) || (value != null && Value != null && string.Equals(value.ToString(), Value.ToString(), StringComparison.OrdinalIgnoreCase));
            if (matches && saved.Count == 0)
            {
                foreach (Setter setter in Setters)
                {
                    if (setter.Property != null)
                    {
                        saved[setter.Property] = target.GetValue(setter.Property);
                        target.SetValueFromRenderer(setter.Property, setter.Value);
                    }
                }
            }
            else if (!matches && saved.Count > 0)
            {
                foreach (KeyValuePair<BindableProperty, object> pair in saved)
                {
                    target.SetValueFromRenderer(pair.Key, pair.Value);
                }
                saved.Clear();
            }
        }
    }

    public sealed class VisualState
    {
        public string Name { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
    }

    public sealed class VisualStateGroup
    {
        public string Name { get; set; }
        public IList<VisualState> States { get; } = new List<VisualState>();
    }

    public class VisualStateGroupList : List<VisualStateGroup>
    {
    }

    public static class VisualStateManager
    {
        public static readonly BindableProperty VisualStateGroupsProperty = BindableProperty.Create("VisualStateGroups", typeof(VisualStateGroupList), typeof(VisualStateManager), null);

        public static IList<VisualStateGroup> GetVisualStateGroups(VisualElement visualElement)
        {
            VisualStateGroupList groups = (VisualStateGroupList)visualElement.GetValue(VisualStateGroupsProperty);
            if (groups == null)
            {
                groups = new VisualStateGroupList();
                visualElement.SetValue(VisualStateGroupsProperty, groups);
            }
            return groups;
        }
    }
}

namespace Xamarin.Forms.Xaml
{
    public enum XamlCompilationOptions
    {
        Skip = 1,
        Compile = 2
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions)
        {
            XamlCompilationOptions = xamlCompilationOptions;
        }

        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }
}

namespace Xamarin.Forms.Internals
{
    public enum DialogKind
    {
        Alert,
        ActionSheet
    }

    public sealed class DialogRequest
    {
        public DialogRequest(DialogKind kind, string title, string message, string accept, string cancel, string destruction, string[] buttons)
        {
            Kind = kind;
            Title = title;
            Message = message;
            Accept = accept;
            Cancel = cancel;
            Destruction = destruction;
            Buttons = buttons ?? new string[0];
        }

        public DialogKind Kind { get; private set; }
        public string Title { get; private set; }
        public string Message { get; private set; }
        public string Accept { get; private set; }
        public string Cancel { get; private set; }
        public string Destruction { get; private set; }
        public string[] Buttons { get; private set; }
        public IReadOnlyList<string> Answers
        {
            get
            {
                List<string> answers = new List<string>();
                if (Accept != null)
                {
                    answers.Add(Accept);
                }
                if (Destruction != null)
                {
                    answers.Add(Destruction);
                }
                answers.AddRange(Buttons);
                if (Cancel != null)
                {
                    answers.Add(Cancel);
                }
                return answers;
            }
        }
    }

    public interface IDeserializer
    {
        Task<IDictionary<string, object>> DeserializePropertiesAsync();
        Task SerializePropertiesAsync(IDictionary<string, object> properties);
    }
}

namespace Xamarin.Forms.Xaml.Internals
{
    static class NamespacePlaceholder
    {
    }
}

namespace Xamarin.Forms.StyleSheets
{
    static class NamespacePlaceholder
    {
    }
}

namespace Xamarin.Forms.Maps
{
    static class NamespacePlaceholder
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    static class NamespacePlaceholder
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration.AndroidSpecific
{
    static class NamespacePlaceholder
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    static class NamespacePlaceholder
    {
    }
}
