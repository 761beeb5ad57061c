using System;
using System.Collections.Generic;
using System.Reflection;

namespace Utility
{
    /// <summary>
    /// A small object kernel: a type is bound once, then Get builds it. Self and Type bindings
    /// build a new object on each Get; a Singleton binding builds one object, on first use.
    /// </summary>
    public class Factory
    {
        private readonly Dictionary<Type, Func<object>> bindings = new Dictionary<Type, Func<object>>();
        private readonly object locker = new object();

        public void BindSelf<T>()
        {
            Bind(typeof(T), () => Create(typeof(T)));
        }

        public void BindType<TI, TC>() where TC : TI
        {
            Bind(typeof(TI), () => Create(typeof(TC)));
        }

        public void BindSingleton<T>()
        {
            var lazy = new Lazy<object>(() => Create(typeof(T)));
            Bind(typeof(T), () => lazy.Value);
        }

        public void BindSingleton<T, TArg>(TArg arg)
        {
            var lazy = new Lazy<object>(() => Create(typeof(T), arg));
            Bind(typeof(T), () => lazy.Value);
        }

        public T Get<T>()
        {
            Func<object> creator;
            lock (locker)
            {
                if (!bindings.TryGetValue(typeof(T), out creator))
                    throw new InvalidOperationException("No binding for " + typeof(T).FullName);
            }
            return (T)creator();
        }

        private void Bind(Type type, Func<object> creator)
        {
            lock (locker)
            {
                bindings[type] = creator;
            }
        }

        private static object Create(Type type, params object[] args)
        {
            return Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
        }
    }
}
