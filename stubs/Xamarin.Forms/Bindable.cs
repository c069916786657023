// Stand-in for Xamarin.Forms (bindable properties, bindings, commands): headless object model, no rendering.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public enum BindingMode
    {
        Default,
        TwoWay,
        OneWay,
        OneWayToSource,
        OneTime
    }

    public sealed class BindableProperty
    {
        public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
        public delegate object CoerceValueDelegate(BindableObject bindable, object value);

        public string PropertyName { get; private set; }
        public Type ReturnType { get; private set; }
        public Type DeclaringType { get; private set; }
        public object DefaultValue { get; private set; }
        public BindingMode DefaultBindingMode { get; private set; }
        internal BindingPropertyChangedDelegate PropertyChanged;
        internal CoerceValueDelegate CoerceValue;
        internal bool Inherited;

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null, BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate propertyChanged = null, CoerceValueDelegate coerceValue = null)
        {
            if (defaultValue == null && returnType.IsValueType)
            {
                defaultValue = Activator.CreateInstance(returnType);
            }
            return new BindableProperty
            {
                PropertyName = propertyName,
                ReturnType = returnType,
                DeclaringType = declaringType,
                DefaultValue = defaultValue,
                DefaultBindingMode = defaultBindingMode == BindingMode.Default ? BindingMode.OneWay : defaultBindingMode,
                PropertyChanged = propertyChanged,
                CoerceValue = coerceValue
            };
        }

        public override string ToString()
        {
            return DeclaringType.Name + "." + PropertyName;
        }
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        public static readonly BindableProperty BindingContextProperty = BindableProperty.Create(nameof(BindingContext), typeof(object), typeof(BindableObject), null, BindingMode.OneWay, (b, o, n) => b.BindingContextSet());

        readonly Dictionary<BindableProperty, object> values = new Dictionary<BindableProperty, object>();
        readonly Dictionary<BindableProperty, BindingExpression> bindings = new Dictionary<BindableProperty, BindingExpression>();
        readonly HashSet<BindableProperty> styled = new HashSet<BindableProperty>();
        bool bindingContextInherited = true;

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;
        public event EventHandler BindingContextChanged;

        public object BindingContext
        {
            get { return GetValue(BindingContextProperty); }
            set
            {
                bindingContextInherited = false;
                SetValue(BindingContextProperty, value);
            }
        }

        public object GetValue(BindableProperty property)
        {
            object value;
            return values.TryGetValue(property, out value) ? value : property.DefaultValue;
        }

        public void SetValue(BindableProperty property, object value)
        {
            BindingExpression expression;
            if (bindings.TryGetValue(property, out expression) && expression.IsOneWay)
            {
                RemoveBinding(property);
            }
            styled.Remove(property);
            SetValueCore(property, value, true, false);
        }

        internal void SetStyleValue(BindableProperty property, object value)
        {
            if ((values.ContainsKey(property) && !styled.Contains(property)) || bindings.ContainsKey(property))
            {
                return;
            }
            styled.Add(property);
            SetValueCore(property, value, true, false);
        }

        internal bool IsSet(BindableProperty property)
        {
            return values.ContainsKey(property);
        }

        internal void SetValueCore(BindableProperty property, object value, bool pushToSource, bool fromBinding)
        {
            value = CoerceTo(value, property.ReturnType);
            if (value == null && property.ReturnType.IsValueType && Nullable.GetUnderlyingType(property.ReturnType) == null)
            {
                value = property.DefaultValue;
            }
            if (value != null && !property.ReturnType.IsInstanceOfType(value))
            {
                if (fromBinding)
                {
                    return;
                }
                throw new ArgumentException("Value was an invalid value for " + property.PropertyName, nameof(value));
            }
            if (property.CoerceValue != null)
            {
                value = property.CoerceValue(this, value);
            }
            object old = GetValue(property);
            if (Equals(old, value))
            {
                return;
            }
            OnPropertyChanging(property.PropertyName);
            values[property] = value;
            // as Xamarin.Forms: the source gets the value before the property's changed handlers run
            BindingExpression expression;
            if (pushToSource && bindings.TryGetValue(property, out expression))
            {
                expression.PushToSource(value);
            }
            Changed(property, old, value);
        }

        internal void DetachBindings()
        {
            foreach (BindingExpression expression in bindings.Values)
            {
                expression.Unapply();
            }
            Element element = this as Element;
            if (element != null)
            {
                foreach (Element child in element.LogicalChildren)
                {
                    child.DetachBindings();
                }
            }
        }

        void Changed(BindableProperty property, object old, object value)
        {
            if (property.PropertyChanged != null)
            {
                property.PropertyChanged(this, old, value);
            }
            OnPropertyChanged(property.PropertyName);
        }

        internal static object CoerceTo(object value, Type type)
        {
            if (value == null || type == typeof(object) || type.IsInstanceOfType(value))
            {
                return value;
            }
            try
            {
                if (type == typeof(string))
                {
                    return Convert.ToString(value, CultureInfo.CurrentCulture);
                }
                Type target = Nullable.GetUnderlyingType(type) ?? type;
                if (target.IsEnum)
                {
                    return value is string ? Enum.Parse(target, (string)value, true) : Enum.ToObject(target, value);
                }
                MethodInfo implicitOperator = target.GetMethod("op_Implicit", new[] { value.GetType() });
                if (implicitOperator != null && implicitOperator.ReturnType == target)
                {
                    return implicitOperator.Invoke(null, new[] { value });
                }
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                {
                    return Convert.ChangeType(value, target, CultureInfo.CurrentCulture);
                }
            }
            catch (Exception)
            {
            }
            return value;
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            RemoveBinding(targetProperty);
            BindingExpression expression = new BindingExpression(this, targetProperty, (Binding)binding);
            bindings[targetProperty] = expression;
            expression.Apply();
        }

        internal void RemoveBinding(BindableProperty property)
        {
            BindingExpression expression;
            if (bindings.TryGetValue(property, out expression))
            {
                expression.Unapply();
                bindings.Remove(property);
            }
        }

        public static void SetInheritedBindingContext(BindableObject bindable, object value)
        {
            if (bindable == null || !bindable.bindingContextInherited)
            {
                return;
            }
            bindable.SetValueCore(BindingContextProperty, value, false, false);
        }

        void BindingContextSet()
        {
            // as in Xamarin.Forms, the new context's values reach the views before a view value flows back: no binding
            // writes into the old context while another one is applied (a picker's new ItemsSource resets its choice)
            List<BindingExpression> expressions = new List<BindingExpression>(bindings.Values);
            foreach (BindingExpression expression in expressions)
            {
                expression.Unapply();
            }
            foreach (BindingExpression expression in expressions)
            {
                expression.Apply();
            }
            OnBindingContextChanged();
        }

        internal virtual void PropagateBindingContext()
        {
        }

        // As in Xamarin.Forms, the children get the context here: a cell that fills its item before base sees it shown.
        protected virtual void OnBindingContextChanged()
        {
            PropagateBindingContext();
            BindingContextChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanging([CallerMemberName] string propertyName = null)
        {
            PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
        }
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, string stringFormat = null)
        {
            self.SetBinding(targetProperty, new Binding(path, mode, converter, null, stringFormat));
        }
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public const string SelfPath = ".";

        public Binding()
        {
        }

        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null, string stringFormat = null, object source = null)
        {
            Path = path;
            Mode = mode;
            Converter = converter;
            ConverterParameter = converterParameter;
            StringFormat = stringFormat;
            Source = source;
        }

        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }

        internal object Evaluate(object source)
        {
            object value = source;
            foreach (string part in BindingExpression.Split(Path))
            {
                if (value == null)
                {
                    break;
                }
                value = BindingExpression.Read(value, part);
            }
            if (Converter != null)
            {
                value = Converter.Convert(value, typeof(object), ConverterParameter, CultureInfo.CurrentCulture);
            }
            if (StringFormat != null && value != null)
            {
                value = string.Format(CultureInfo.CurrentCulture, StringFormat, value);
            }
            return value;
        }
    }

    sealed class BindingExpression
    {
        readonly BindableObject target;
        readonly BindableProperty property;
        readonly Binding binding;
        readonly List<INotifyPropertyChanged> observed = new List<INotifyPropertyChanged>();
        object leaf;
        string leafMember;
        bool updating;
        bool applied;

        public BindingExpression(BindableObject target, BindableProperty property, Binding binding)
        {
            this.target = target;
            this.property = property;
            this.binding = binding;
        }

        public bool IsOneWay
        {
            get { return Mode == BindingMode.OneWay; }
        }

        BindingMode Mode
        {
            get { return binding.Mode == BindingMode.Default ? property.DefaultBindingMode : binding.Mode; }
        }

        internal static string[] Split(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Trim() == Binding.SelfPath)
            {
                return new string[0];
            }
            return path.Trim().Replace("[", ".[").TrimStart('.').Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal static object Read(object source, string part)
        {
            if (part.StartsWith("["))
            {
                string key = part.Trim('[', ']');
                PropertyInfo indexer = Array.Find(source.GetType().GetProperties(), p => p.GetIndexParameters().Length == 1);
                if (indexer == null)
                {
                    return null;
                }
                Type keyType = indexer.GetIndexParameters()[0].ParameterType;
                return indexer.GetValue(source, new[] { BindableObject.CoerceTo(key, keyType) });
            }
            PropertyInfo info = FindProperty(source.GetType(), part);
            if (info != null)
            {
                return info.GetValue(source);
            }
            FieldInfo field = source.GetType().GetField(part, BindingFlags.Public | BindingFlags.Instance);
            return field != null ? field.GetValue(source) : null;
        }

        internal static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                PropertyInfo info = current.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (info != null && info.GetIndexParameters().Length == 0)
                {
                    return info;
                }
            }
            return null;
        }

        public void Apply()
        {
            Unapply();
            object source = binding.Source ?? target.BindingContext;
            if (binding.Source == null && property == BindableObject.BindingContextProperty && target is Element && ((Element)target).Parent != null)
            {
                source = ((Element)target).Parent.BindingContext;
            }
            string[] parts = Split(binding.Path);
            object value = source;
            leaf = null;
            leafMember = null;
            for (int i = 0; i < parts.Length && value != null; i++)
            {
                Observe(value);
                if (i == parts.Length - 1)
                {
                    leaf = value;
                    leafMember = parts[i];
                }
                value = Read(value, parts[i]);
            }
            if (Mode == BindingMode.OneWayToSource)
            {
                PushToSource(target.GetValue(property));
                return;
            }
            if (source == null)
            {
                if (applied)
                {
                    updating = true;
                    target.SetValueCore(property, property.DefaultValue, false, true);
                    updating = false;
                }
                return;
            }
            if (binding.Converter != null)
            {
                value = binding.Converter.Convert(value, property.ReturnType, binding.ConverterParameter, CultureInfo.CurrentCulture);
            }
            if (binding.StringFormat != null && value != null)
            {
                value = string.Format(CultureInfo.CurrentCulture, binding.StringFormat, value);
            }
            updating = true;
            try
            {
                target.SetValueCore(property, value, false, true);
                applied = true;
            }
            finally
            {
                updating = false;
            }
        }

        void Observe(object value)
        {
            INotifyPropertyChanged notifier = value as INotifyPropertyChanged;
            if (notifier != null && Mode != BindingMode.OneTime)
            {
                notifier.PropertyChanged += SourceChanged;
                observed.Add(notifier);
            }
        }

        public void Unapply()
        {
            foreach (INotifyPropertyChanged notifier in observed)
            {
                notifier.PropertyChanged -= SourceChanged;
            }
            observed.Clear();
            leaf = null;
            leafMember = null;
        }

        void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (updating)
            {
                return;
            }
            string name = e.PropertyName;
            string[] parts = Split(binding.Path);
            if (string.IsNullOrEmpty(name) || Array.IndexOf(parts, name) >= 0 || Array.Exists(parts, p => p.StartsWith("[")))
            {
                Apply();
            }
        }

        public void PushToSource(object value)
        {
            if (updating || leaf == null || leafMember == null || (Mode != BindingMode.TwoWay && Mode != BindingMode.OneWayToSource))
            {
                return;
            }
            PropertyInfo info = FindProperty(leaf.GetType(), leafMember);
            if (info == null || !info.CanWrite)
            {
                return;
            }
            if (binding.Converter != null)
            {
                value = binding.Converter.ConvertBack(value, info.PropertyType, binding.ConverterParameter, CultureInfo.CurrentCulture);
            }
            updating = true;
            try
            {
                object converted = BindableObject.CoerceTo(value, info.PropertyType);
                if (converted == null || info.PropertyType.IsInstanceOfType(converted))
                {
                    if (converted != null || !info.PropertyType.IsValueType || Nullable.GetUnderlyingType(info.PropertyType) != null)
                    {
                        info.SetValue(leaf, converted);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                updating = false;
            }
        }
    }

    public sealed class Command : ICommand
    {
        readonly Action<object> execute;

        public Command(Action execute)
        {
            this.execute = parameter => execute();
        }

        public Command(Action<object> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
