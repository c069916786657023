// Stand-in for Xamarin.Forms (Application, Device, DependencyService, MessagingCenter): headless object model, no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public class Application : Element
    {
        readonly List<Page> modalStack = new List<Page>();
        IDictionary<string, object> properties;
        Page mainPage;

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; set; }

        public Page MainPage
        {
            get { return mainPage; }
            set
            {
                if (mainPage == value)
                {
                    return;
                }
                OnPropertyChanging();
                Page shown = Shown;
                if (shown != null)
                {
                    shown.SendDisappearing();
                }
                foreach (Page modal in modalStack)
                {
                    Release(modal);
                }
                modalStack.Clear();
                Release(mainPage);
                mainPage = value;
                Adopt(value);
                OnPropertyChanged();
                if (value != null)
                {
                    value.SendAppearing();
                }
            }
        }

        public IDictionary<string, object> Properties
        {
            get
            {
                if (properties == null)
                {
                    IDeserializer deserializer = DependencyService.Get<IDeserializer>();
                    IDictionary<string, object> loaded = deserializer == null ? null : deserializer.DeserializePropertiesAsync().GetAwaiter().GetResult();
                    properties = new Dictionary<string, object>(loaded ?? new Dictionary<string, object>());
                }
                return properties;
            }
        }

        public IReadOnlyList<Page> ModalStack
        {
            get { return modalStack.ToList(); }
        }

        public override IEnumerable<Element> LogicalChildren
        {
            get
            {
                if (mainPage != null)
                {
                    yield return mainPage;
                }
                foreach (Page page in modalStack.ToList())
                {
                    yield return page;
                }
            }
        }

        Page Shown
        {
            get { return modalStack.Count > 0 ? modalStack[modalStack.Count - 1] : mainPage; }
        }

        internal void PushModal(Page page)
        {
            Page covered = Shown;
            if (covered != null)
            {
                covered.SendDisappearing();
            }
            modalStack.Add(page);
            Adopt(page);
            page.SendAppearing();
        }

        internal Page PopModal()
        {
            if (modalStack.Count == 0)
            {
                return null;
            }
            Page popped = modalStack[modalStack.Count - 1];
            modalStack.RemoveAt(modalStack.Count - 1);
            popped.SendDisappearing();
            Release(popped);
            Page uncovered = Shown;
            if (uncovered != null)
            {
                uncovered.SendAppearing();
            }
            return popped;
        }

        public Task SavePropertiesAsync()
        {
            IDeserializer deserializer = DependencyService.Get<IDeserializer>();
            return deserializer == null || properties == null ? Task.CompletedTask : deserializer.SerializePropertiesAsync(properties);
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        protected virtual void OnResume()
        {
        }

        public void SendStart()
        {
            OnStart();
        }

        public void SendSleep()
        {
            OnSleep();
            SavePropertiesAsync().GetAwaiter().GetResult();
        }

        public void SendResume()
        {
            OnResume();
        }

        public bool SendBackButtonPressed()
        {
            Page shown = Shown;
            return shown != null && shown.SendBackButtonPressed();
        }
    }

    public static class Device
    {
        public const string Android = "Android";
        public const string iOS = "iOS";

        public static SynchronizationContext MainThreadContext { get; set; }

        public static string RuntimePlatform
        {
            get { return Android; }
        }

        public static void BeginInvokeOnMainThread(Action action)
        {
            SynchronizationContext context = MainThreadContext;
            if (context == null)
            {
                action();
            }
            else
            {
                context.Post(state => action(), null);
            }
        }

        public static double GetNamedSize(NamedSize size, Type targetElementType)
        {
            switch (size)
            {
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                    return 14;
                case NamedSize.Medium:
                    return 17;
                case NamedSize.Large:
                    return 22;
                case NamedSize.Body:
                    return 16;
                default:
                    return 14;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType)
        {
            Implementor = implementorType;
        }

        public Type Implementor { get; private set; }
    }

    public static class DependencyService
    {
        static readonly object gate = new object();
        static readonly List<Type> implementors = new List<Type>();
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
        {
            lock (gate)
            {
                object instance;
                if (fetchTarget == DependencyFetchTarget.GlobalInstance && instances.TryGetValue(typeof(T), out instance))
                {
                    return (T)instance;
                }
                Type implementor = Find(typeof(T));
                if (implementor == null)
                {
                    return null;
                }
                instance = Activator.CreateInstance(implementor);
                if (fetchTarget == DependencyFetchTarget.GlobalInstance)
                {
                    instances[typeof(T)] = instance;
                }
                return (T)instance;
            }
        }

        static Type Find(Type service)
        {
            Type found = implementors.LastOrDefault(service.IsAssignableFrom);
            if (found != null)
            {
                return found;
            }
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!scanned.Add(assembly))
                {
                    continue;
                }
                foreach (DependencyAttribute attribute in assembly.GetCustomAttributes<DependencyAttribute>())
                {
                    implementors.Add(attribute.Implementor);
                }
            }
            return implementors.LastOrDefault(service.IsAssignableFrom);
        }

        public static void Register<T>() where T : class
        {
            lock (gate)
            {
                implementors.Add(typeof(T));
            }
        }

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            lock (gate)
            {
                instances.Remove(typeof(T));
                implementors.Add(typeof(TImpl));
            }
        }

        public static void RegisterSingleton<T>(T instance) where T : class
        {
            lock (gate)
            {
                instances[typeof(T)] = instance;
            }
        }
    }

    public static class MessagingCenter
    {
        sealed class Subscription
        {
            public WeakReference Subscriber;
            public string Key;
            public object Source;
            public Action<object, object> Callback;
        }

        static readonly List<Subscription> subscriptions = new List<Subscription>();

        static string Key(string message, Type sender, Type args)
        {
            return message + "|" + sender.FullName + "|" + (args == null ? "" : args.FullName);
        }

        static void Add(object subscriber, string key, object source, Action<object, object> callback)
        {
            lock (subscriptions)
            {
                subscriptions.Add(new Subscription { Subscriber = new WeakReference(subscriber), Key = key, Source = source, Callback = callback });
            }
        }

        static void Raise(string key, object sender, object args)
        {
            List<Subscription> matching;
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => !s.Subscriber.IsAlive);
                matching = subscriptions.Where(s => s.Key == key && (s.Source == null || s.Source == sender)).ToList();
            }
            foreach (Subscription subscription in matching)
            {
                subscription.Callback(sender, args);
            }
        }

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
        {
            Add(subscriber, Key(message, typeof(TSender), null), source, (s, a) => callback((TSender)s));
        }

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
        {
            Add(subscriber, Key(message, typeof(TSender), typeof(TArgs)), source, (s, a) => callback((TSender)s, (TArgs)a));
        }

        public static void Send<TSender>(TSender sender, string message) where TSender : class
        {
            Raise(Key(message, typeof(TSender), null), sender, null);
        }

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class
        {
            Raise(Key(message, typeof(TSender), typeof(TArgs)), sender, args);
        }
    }
}
