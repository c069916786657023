// Stand-in for Xamarin.Forms (element tree, visual elements, gestures, animations): headless object model, no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public abstract class Element : BindableObject
    {
        Element parent;

        public Element Parent
        {
            get { return parent; }
            set
            {
                if (parent == value)
                {
                    return;
                }
                OnPropertyChanging(nameof(Parent));
                parent = value;
                if (parent != null)
                {
                    SetInheritedBindingContext(this, parent.BindingContext);
                }
                OnParentSet();
                OnPropertyChanged(nameof(Parent));
            }
        }

        public string ClassId { get; set; }

        public virtual IEnumerable<Element> LogicalChildren
        {
            get { return Enumerable.Empty<Element>(); }
        }

        protected virtual void OnParentSet()
        {
        }

        internal override void PropagateBindingContext()
        {
            foreach (Element child in LogicalChildren.ToList())
            {
                SetInheritedBindingContext(child, BindingContext);
            }
        }

        internal void Adopt(Element child)
        {
            if (child != null)
            {
                child.Parent = this;
            }
        }

        internal void Release(Element child)
        {
            if (child != null && child.Parent == this)
            {
                child.Parent = null;
            }
        }

        public void SetValueFromRenderer(BindableProperty property, object value)
        {
            SetValueCore(property, value, true, false);
        }

        internal Page FindPage()
        {
            Element element = this;
            while (element != null && !(element is Page))
            {
                element = element.Parent;
            }
            return element as Page;
        }
    }

    public class ElementCollection<T> : ObservableCollection<T> where T : Element
    {
        readonly Element owner;

        public ElementCollection(Element owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            owner.Adopt(item);
        }

        protected override void SetItem(int index, T item)
        {
            owner.Release(this[index]);
            base.SetItem(index, item);
            owner.Adopt(item);
        }

        protected override void RemoveItem(int index)
        {
            T item = this[index];
            base.RemoveItem(index);
            owner.Release(item);
        }

        protected override void ClearItems()
        {
            List<T> old = this.ToList();
            base.ClearItems();
            foreach (T item in old)
            {
                owner.Release(item);
            }
        }
    }

    public class NavigableElement : Element
    {
        public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(NavigableElement), null, BindingMode.OneWay, (b, o, n) => ((Style)n)?.ApplyTo(b));

        public INavigation Navigation
        {
            get { return new NavigationProxy(this); }
        }

        public Style Style
        {
            get { return (Style)GetValue(StyleProperty); }
            set { SetValue(StyleProperty, value); }
        }
    }

    public interface IAnimatable
    {
    }

    public class VisualElement : NavigableElement, IAnimatable
    {
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1d, BindingMode.OneWay, (b, o, n) => ((VisualElement)b).SizeChanged?.Invoke(b, EventArgs.Empty));
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1d, BindingMode.OneWay, (b, o, n) => ((VisualElement)b).SizeChanged?.Invoke(b, EventArgs.Empty));
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty ScaleProperty = BindableProperty.Create(nameof(Scale), typeof(double), typeof(VisualElement), 1d);

        ResourceDictionary resources;
        ObservableCollection<TriggerBase> triggers;

        public event EventHandler SizeChanged;

        public Color BackgroundColor
        {
            get { return (Color)GetValue(BackgroundColorProperty); }
            set { SetValue(BackgroundColorProperty, value); }
        }

        public double HeightRequest
        {
            get { return (double)GetValue(HeightRequestProperty); }
            set { SetValue(HeightRequestProperty, value); }
        }

        public double WidthRequest
        {
            get { return (double)GetValue(WidthRequestProperty); }
            set { SetValue(WidthRequestProperty, value); }
        }

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public bool IsVisible
        {
            get { return (bool)GetValue(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }

        public double Opacity
        {
            get { return (double)GetValue(OpacityProperty); }
            set { SetValue(OpacityProperty, value); }
        }

        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        public double MinimumWidthRequest { get; set; }
        public FlowDirection FlowDirection { get; set; }
        public bool IsFocused { get; private set; }

        public ResourceDictionary Resources
        {
            get { return resources ?? (resources = new ResourceDictionary()); }
            set { resources = value; }
        }

        public IList<TriggerBase> Triggers
        {
            get
            {
                if (triggers == null)
                {
                    triggers = new ObservableCollection<TriggerBase>();
                    triggers.CollectionChanged += (s, e) =>
                    {
                        foreach (TriggerBase trigger in (e.NewItems ?? new ArrayList()).OfType<TriggerBase>())
                        {
                            trigger.Attach(this);
                        }
                    };
                }
                return triggers;
            }
        }

        public double X
        {
            get { return 0; }
        }

        public double Y
        {
            get { return 0; }
        }

        public double Width
        {
            get
            {
                if (WidthRequest >= 0)
                {
                    return WidthRequest;
                }
                VisualElement owner = Parent as VisualElement;
                return owner != null ? owner.Width : 360;
            }
        }

        public double Height
        {
            get
            {
                if (HeightRequest >= 0)
                {
                    return HeightRequest;
                }
                VisualElement owner = Parent as VisualElement;
                return owner != null ? owner.Height : 640;
            }
        }

        public bool Focus()
        {
            IsFocused = true;
            return true;
        }

        public void Unfocus()
        {
            IsFocused = false;
        }
    }

    public class View : VisualElement
    {
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness));

        readonly ObservableCollection<IGestureRecognizer> gestureRecognizers = new ObservableCollection<IGestureRecognizer>();

        public LayoutOptions HorizontalOptions
        {
            get { return (LayoutOptions)GetValue(HorizontalOptionsProperty); }
            set { SetValue(HorizontalOptionsProperty, value); }
        }

        public LayoutOptions VerticalOptions
        {
            get { return (LayoutOptions)GetValue(VerticalOptionsProperty); }
            set { SetValue(VerticalOptionsProperty, value); }
        }

        public Thickness Margin
        {
            get { return (Thickness)GetValue(MarginProperty); }
            set { SetValue(MarginProperty, value); }
        }

        public IList<IGestureRecognizer> GestureRecognizers
        {
            get { return gestureRecognizers; }
        }

        public View()
        {
            gestureRecognizers.CollectionChanged += (s, e) =>
            {
                foreach (Element added in (e.NewItems ?? new ArrayList()).OfType<Element>())
                {
                    Adopt(added);
                }
            };
        }

        public override IEnumerable<Element> LogicalChildren
        {
            get { return gestureRecognizers.OfType<Element>(); }
        }
    }

    public interface IGestureRecognizer
    {
    }

    public class GestureRecognizer : Element, IGestureRecognizer
    {
    }

    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TapGestureRecognizer), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TapGestureRecognizer), null);

        public event EventHandler Tapped;

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public int NumberOfTapsRequired { get; set; } = 1;

        public void SendTapped(View sender)
        {
            if (Command != null && Command.CanExecute(CommandParameter))
            {
                Command.Execute(CommandParameter);
            }
            Tapped?.Invoke(sender, EventArgs.Empty);
        }
    }

    public class Easing
    {
        public static readonly Easing Linear = new Easing();
    }

    public static class ViewExtensions
    {
        public static Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250, Easing easing = null)
        {
            view.Opacity = opacity;
            return Task.FromResult(true);
        }

        public static Task<bool> ScaleTo(this VisualElement view, double scale, uint length = 250, Easing easing = null)
        {
            view.Scale = scale;
            return Task.FromResult(true);
        }
    }

    public static class AnimationExtensions
    {
        public static bool AbortAnimation(this IAnimatable self, string handle)
        {
            return false;
        }

        public static bool AnimationIsRunning(this IAnimatable self, string handle)
        {
            return false;
        }
    }
}
