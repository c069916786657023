// Stand-in for Xamarin.Forms.Xaml (the runtime XAML loader, LoadFromXaml) and NameScopeExtensions: builds the element tree of a
// XAML page at run time (types, converted values, property elements, markup extensions, resources, templates, event handlers).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Xamarin.Forms
{
    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name)
        {
            return (T)Xaml.XamlLoader.FindByName(element, name);
        }
    }
}

namespace Xamarin.Forms.Xaml
{
    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message)
        {
        }
    }

    public static class Extensions
    {
        // The generated InitializeComponent: the XAML embedded beside the type (resource "<Name>.xaml" with this x:Class).
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            Assembly assembly = callingType.Assembly;
            foreach (string resource in assembly.GetManifestResourceNames().Where(r => r == callingType.Name + ".xaml" || r.EndsWith("." + callingType.Name + ".xaml")))
            {
                using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(resource)))
                {
                    XDocument document = XDocument.Parse(reader.ReadToEnd());
                    if ((string)document.Root.Attribute(XamlLoader.X + "Class") == callingType.FullName)
                    {
                        new XamlLoader(view, assembly).Load(document.Root);
                        return view;
                    }
                }
            }
            throw new XamlParseException("No embedded XAML found for " + callingType.FullName);
        }

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, string xaml)
        {
            new XamlLoader(view, view.GetType().Assembly).Load(XDocument.Parse(xaml).Root);
            return view;
        }
    }

    sealed class XamlLoader
    {
        internal static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2009/xaml";
        static readonly XNamespace Forms = "http://xamarin.com/schemas/2014/forms";
        static readonly ConditionalWeakTable<object, Dictionary<string, object>> scopes = new ConditionalWeakTable<object, Dictionary<string, object>>();
        static readonly object Unset = new object();
        static readonly Dictionary<Type, string> contentProperties = new Dictionary<Type, string>
        {
            { typeof(ContentPage), "Content" },
            { typeof(ContentView), "Content" },
            { typeof(ScrollView), "Content" },
            { typeof(Layout<View>), "Children" },
            { typeof(ViewCell), "View" },
            { typeof(Style), "Setters" },
            { typeof(TriggerBase), "Setters" },
            { typeof(VisualState), "Setters" },
            { typeof(VisualStateGroup), "States" }
        };

        readonly object root;
        readonly Assembly local;

        public XamlLoader(object root, Assembly local)
        {
            this.root = root;
            this.local = local;
        }

        public void Load(XElement element)
        {
            Build(element, root, new List<object>(), new Dictionary<string, object>());
        }

        internal static object FindByName(Element element, string name)
        {
            for (Element current = element; current != null; current = current.Parent)
            {
                Dictionary<string, object> names;
                if (scopes.TryGetValue(current, out names))
                {
                    object found;
                    return names.TryGetValue(name, out found) ? found : null;
                }
            }
            return null;
        }

        // ancestors: the objects being built around this one (resources are looked up through them); names: the name scope.
        object Build(XElement node, object instance, List<object> ancestors, Dictionary<string, object> names)
        {
            if (instance == null)
            {
                Type type = ResolveType(node.Name);
                if (type == typeof(DataTemplate))
                {
                    return Template(node.Elements().Single(), ancestors);
                }
                if (!node.HasElements && !string.IsNullOrWhiteSpace(node.Value))
                {
                    return ConvertText(node.Value.Trim(), type, null, null);
                }
                XAttribute targetType = node.Attribute("TargetType");
                instance = type.GetConstructor(Type.EmptyTypes) == null && targetType != null ? Activator.CreateInstance(type, ResolveType(TypeName(node, targetType.Value))) : Activator.CreateInstance(type);
            }
            if (ancestors.Count == 0)
            {
                scopes.AddOrUpdate(instance, names);
            }
            string name = (string)node.Attribute(X + "Name");
            if (name != null)
            {
                names[name] = instance;
            }
            ancestors.Add(instance);
            foreach (XAttribute attribute in node.Attributes())
            {
                if (attribute.IsNamespaceDeclaration || attribute.Name.Namespace == X || attribute.Name.LocalName == "TargetType" || attribute.Name.NamespaceName.Contains("PlatformConfiguration.iOSSpecific"))
                {
                    continue;
                }
                object value = Value(attribute.Value, ancestors, names);
                if (value == Unset)
                {
                    continue;
                }
                string member = attribute.Name.LocalName;
                if (instance is Setter && member == "Property")
                {
                    ((Setter)instance).Property = FindBindableProperty(SetterTarget(ancestors), (string)value);
                }
                else if (member.Contains("."))
                {
                    XNamespace ns = attribute.Name.Namespace == XNamespace.None ? node.GetDefaultNamespace() : attribute.Name.Namespace;
                    SetAttached((BindableObject)instance, ResolveType(ns + member.Substring(0, member.LastIndexOf('.'))), member.Substring(member.LastIndexOf('.') + 1), value);
                }
                else
                {
                    Set(instance, member, value);
                }
            }
            foreach (XElement child in node.Elements())
            {
                string member = child.Name.LocalName;
                if (member.Contains("."))
                {
                    Type owner = ResolveType(child.Name.Namespace + member.Substring(0, member.LastIndexOf('.')));
                    member = member.Substring(member.LastIndexOf('.') + 1);
                    foreach (XElement item in child.Elements())
                    {
                        object value = Build(item, null, ancestors, names);
                        if (owner.IsInstanceOfType(instance))
                        {
                            Add(instance, member, value, item);
                        }
                        else
                        {
                            MethodInfo getter = owner.GetMethod("Get" + member, BindingFlags.Public | BindingFlags.Static);
                            IList list = getter == null ? null : getter.Invoke(null, new[] { instance }) as IList;
                            if (list != null)
                            {
                                list.Add(value);
                            }
                            else
                            {
                                SetAttached((BindableObject)instance, owner, member, value);
                            }
                        }
                    }
                }
                else
                {
                    Add(instance, instance is IDictionary ? null : ContentProperty(instance.GetType()), Build(child, null, ancestors, names), child);
                }
            }
            ancestors.RemoveAt(ancestors.Count - 1);
            Setter setter = instance as Setter;
            if (setter != null && setter.Property != null && setter.Value is string)
            {
                setter.Value = ConvertText((string)setter.Value, setter.Property.ReturnType, setter.Property.PropertyName, SetterTarget(ancestors));
            }
            return instance;
        }

        // A template builds its content anew for each item, with its own name scope and the resources around it in the XAML.
        DataTemplate Template(XElement content, List<object> ancestors)
        {
            List<object> around = new List<object>(ancestors);
            return new DataTemplate(() =>
            {
                Dictionary<string, object> names = new Dictionary<string, object>();
                object made = Build(content, null, new List<object>(around), names);
                scopes.AddOrUpdate(made, names);
                return made;
            });
        }

        // A setter's property belongs to its Style's or trigger's TargetType, else (visual states) to the element it sits in.
        static Type SetterTarget(List<object> ancestors)
        {
            for (int i = ancestors.Count - 1; i >= 0; i--)
            {
                if (ancestors[i] is Style)
                {
                    return ((Style)ancestors[i]).TargetType;
                }
                if (ancestors[i] is TriggerBase)
                {
                    return ((TriggerBase)ancestors[i]).TargetType;
                }
                if (ancestors[i] is VisualElement)
                {
                    return ancestors[i].GetType();
                }
            }
            return null;
        }

        static string ContentProperty(Type type)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                string name;
                if (contentProperties.TryGetValue(current, out name))
                {
                    return name;
                }
            }
            throw new XamlParseException("No content property on " + type.FullName);
        }

        // A child of a property element or of a content property: the property's value, or an item of its list or dictionary.
        static void Add(object instance, string member, object value, XElement node)
        {
            PropertyInfo property = member == null ? null : BindingExpression.FindProperty(instance.GetType(), member);
            if (property != null && property.CanWrite && property.PropertyType.IsInstanceOfType(value))
            {
                property.SetValue(instance, value);
                return;
            }
            object holder = property == null ? instance : property.GetValue(instance);
            if (holder is IDictionary)
            {
                ((IDictionary)holder).Add((string)node.Attribute(X + "Key"), value);
            }
            else if (holder is IList)
            {
                ((IList)holder).Add(value);
            }
            else
            {
                throw new XamlParseException("Cannot add " + node.Name.LocalName + " to " + member + " of " + instance.GetType().Name);
            }
        }

        void Set(object instance, string member, object value)
        {
            Type type = instance.GetType();
            EventInfo info = type.GetEvent(member);
            if (info != null)
            {
                MethodInfo handler = root.GetType().GetMethod((string)value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (handler == null)
                {
                    throw new XamlParseException("No method " + value + " found on type " + root.GetType().FullName);
                }
                info.AddEventHandler(instance, Delegate.CreateDelegate(info.EventHandlerType, root, handler));
                return;
            }
            BindableProperty bindable = FindBindableProperty(type, member);
            PropertyInfo property = BindingExpression.FindProperty(type, member);
            if (value is BindingBase && bindable != null)
            {
                ((BindableObject)instance).SetBinding(bindable, (BindingBase)value);
            }
            else if (property != null && property.CanWrite)
            {
                property.SetValue(instance, Convert(value, property.PropertyType, member, type));
            }
            else if (bindable != null)
            {
                ((BindableObject)instance).SetValue(bindable, Convert(value, bindable.ReturnType, member, type));
            }
            else
            {
                throw new XamlParseException("No property, bindable property, or event found for '" + member + "' on " + type.Name);
            }
        }

        static void SetAttached(BindableObject instance, Type owner, string member, object value)
        {
            BindableProperty bindable = FindBindableProperty(owner, member);
            if (value is BindingBase)
            {
                instance.SetBinding(bindable, (BindingBase)value);
            }
            else
            {
                instance.SetValue(bindable, Convert(value, bindable.ReturnType, member, instance.GetType()));
            }
        }

        static BindableProperty FindBindableProperty(Type type, string member)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo field = current.GetField(member + "Property", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (field != null && field.FieldType == typeof(BindableProperty))
                {
                    return (BindableProperty)field.GetValue(null);
                }
            }
            if (type != null && type.GetProperty(member) == null && type.GetEvent(member) == null)
            {
                throw new XamlParseException("No property " + member + " on " + type.Name);
            }
            return null;
        }

        static object Convert(object value, Type type, string member, Type owner)
        {
            if (value is string)
            {
                return ConvertText((string)value, type, member, owner);
            }
            return value == null || type.IsInstanceOfType(value) ? value : BindableObject.CoerceTo(value, type);
        }

        // Attribute text into the property's type: enums, numbers (and named font sizes), Color, LayoutOptions, Thickness,
        // GridLength, Rectangle, and types such as ImageSource that convert from a string.
        static object ConvertText(string text, Type type, string member, Type owner)
        {
            text = text.Trim();
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            double number;
            if (target == typeof(string) || target == typeof(object))
            {
                return text;
            }
            if (target.IsEnum)
            {
                return Enum.Parse(target, text, true);
            }
            if (target == typeof(double) && member == "FontSize" && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return Device.GetNamedSize((NamedSize)Enum.Parse(typeof(NamedSize), text), owner);
            }
            if (target.IsPrimitive)
            {
                return System.Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
            }
            FieldInfo field = target.GetField(text, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (field != null && field.FieldType == target)
            {
                return field.GetValue(null);
            }
            PropertyInfo property = target.GetProperty(text, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (property != null && property.PropertyType == target)
            {
                return property.GetValue(null);
            }
            double[] numbers = text.Split(',').Select(n => double.TryParse(n.TrimEnd('*'), NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : double.NaN).ToArray();
            if (target == typeof(Color))
            {
                return Color.FromHex(text);
            }
            if (target == typeof(Thickness) && (numbers.Length == 1 || numbers.Length == 2 || numbers.Length == 4))
            {
                return numbers.Length == 1 ? new Thickness(numbers[0]) : numbers.Length == 2 ? new Thickness(numbers[0], numbers[1]) : new Thickness(numbers[0], numbers[1], numbers[2], numbers[3]);
            }
            if (target == typeof(GridLength))
            {
                return text == "*" ? GridLength.Star : new GridLength(numbers[0], text.EndsWith("*") ? GridUnitType.Star : GridUnitType.Absolute);
            }
            if (target == typeof(Rectangle) && numbers.Length == 4)
            {
                return new Rectangle(numbers[0], numbers[1], numbers[2], numbers[3]);
            }
            MethodInfo fromString = target.GetMethod("op_Implicit", new[] { typeof(string) });
            if (fromString != null && fromString.ReturnType == target)
            {
                return fromString.Invoke(null, new object[] { text });
            }
            throw new XamlParseException("Cannot convert \"" + text + "\" into " + target.FullName);
        }

        Type ResolveType(XName name)
        {
            string ns = name.NamespaceName;
            Type type = null;
            if (ns == Forms.NamespaceName)
            {
                type = typeof(Element).Assembly.GetType("Xamarin.Forms." + name.LocalName);
            }
            else if (ns == X.NamespaceName && name.LocalName == "String")
            {
                type = typeof(string);
            }
            else if (ns.StartsWith("clr-namespace:"))
            {
                string full = ns.Substring("clr-namespace:".Length).Split(';')[0] + "." + name.LocalName;
                type = local.GetType(full) ?? typeof(Element).Assembly.GetType(full);
            }
            if (type == null)
            {
                throw new XamlParseException("Type " + name.LocalName + " not found in xmlns " + ns);
            }
            return type;
        }

        static XName TypeName(XElement node, string prefixed)
        {
            int colon = prefixed.IndexOf(':');
            return colon < 0 ? node.GetDefaultNamespace() + prefixed : node.GetNamespaceOfPrefix(prefixed.Substring(0, colon)) + prefixed.Substring(colon + 1);
        }

        // An attribute's value: its text, or what its markup extension ({Binding}, {StaticResource}, ...) provides.
        object Value(string text, List<object> ancestors, Dictionary<string, object> names)
        {
            text = text.Trim();
            if (text.StartsWith("{}"))
            {
                return text.Substring(2);
            }
            if (!text.StartsWith("{"))
            {
                return text;
            }
            string body = text.Substring(1, text.Length - 2).Trim();
            int space = body.IndexOf(' ');
            string extension = space < 0 ? body : body.Substring(0, space);
            Dictionary<string, object> args = new Dictionary<string, object>();
            foreach (string part in SplitArguments(space < 0 ? "" : body.Substring(space + 1)))
            {
                int equals = TopLevelEquals(part);
                string raw = part.Substring(equals + 1).Trim();
                object value = raw.StartsWith("{") ? Value(raw, ancestors, names) : raw.Trim('\'');
                args[equals < 0 ? "" : part.Substring(0, equals).Trim()] = value;
            }
            object found;
            switch (extension)
            {
                case "Binding":
                    Binding binding = new Binding();
                    foreach (KeyValuePair<string, object> arg in args)
                    {
                        PropertyInfo property = typeof(Binding).GetProperty(arg.Key == "" ? "Path" : arg.Key);
                        property.SetValue(binding, Convert(arg.Value, property.PropertyType, arg.Key, typeof(Binding)));
                    }
                    return binding;
                case "StaticResource":
                    if (!TryFindResource((string)args[""], ancestors, out found))
                    {
                        throw new XamlParseException("StaticResource not found for key " + args[""]);
                    }
                    return found;
                case "DynamicResource":
                    return TryFindResource((string)args[""], ancestors, out found) ? found : Unset;
                case "OnPlatform":
                    return args.TryGetValue(Device.RuntimePlatform, out found) || args.TryGetValue("Default", out found) ? found : Unset;
                case "ConstraintExpression":
                    if ((string)args["Type"] != "RelativeToParent")
                    {
                        throw new XamlParseException("ConstraintExpression Type " + args["Type"] + " is not supported");
                    }
                    PropertyInfo measured = BindingExpression.FindProperty(typeof(RelativeLayout), (string)args["Property"]);
                    double factor = args.ContainsKey("Factor") ? (double)ConvertText((string)args["Factor"], typeof(double), null, null) : 1;
                    double constant = args.ContainsKey("Constant") ? (double)ConvertText((string)args["Constant"], typeof(double), null, null) : 0;
                    return Constraint.RelativeToParent(parent => (double)measured.GetValue(parent) * factor + constant);
                case "x:Reference":
                    if (!names.TryGetValue((string)args[""], out found))
                    {
                        throw new XamlParseException("Can not find the object referenced by " + args[""]);
                    }
                    return found;
                default:
                    throw new XamlParseException("Markup extension " + extension + " is not supported");
            }
        }

        static bool TryFindResource(string key, List<object> ancestors, out object value)
        {
            for (int i = ancestors.Count - 1; i >= 0; i--)
            {
                IDictionary resources = ancestors[i] as IDictionary ?? (ancestors[i] is VisualElement ? ((VisualElement)ancestors[i]).Resources : null);
                if (resources != null && resources.Contains(key))
                {
                    value = resources[key];
                    return true;
                }
            }
            value = null;
            return false;
        }

        // Splits "a, B={C d, e}, F='1,2'" at the commas outside braces and quotes.
        static IEnumerable<string> SplitArguments(string text)
        {
            int depth = 0;
            int start = 0;
            bool quoted = false;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || (text[i] == ',' && depth == 0 && !quoted))
                {
                    if (text.Substring(start, i - start).Trim().Length > 0)
                    {
                        yield return text.Substring(start, i - start).Trim();
                    }
                    start = i + 1;
                }
                else if (text[i] == '\'')
                {
                    quoted = !quoted;
                }
                else if (text[i] == '{' && !quoted)
                {
                    depth++;
                }
                else if (text[i] == '}' && !quoted)
                {
                    depth--;
                }
            }
        }

        static int TopLevelEquals(string part)
        {
            int equals = part.IndexOf('=');
            int brace = part.IndexOfAny(new[] { '{', '\'' });
            return brace >= 0 && brace < equals ? -1 : equals;
        }
    }
}
