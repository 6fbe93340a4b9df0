/*
 * Stands in for Il2CppInterop.Runtime: a fixed-length reference array, delegate conversion, the
 * class injector's registry and the attribute that hides a member from Il2Cpp. No Il2Cpp runtime
 * lies behind them; each works on plain managed objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T> : IEnumerable<T> where T : class
    {
        private readonly T[] items;
        public Il2CppReferenceArray(long size) => items = new T[size];
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>
        /// A T that calls the same method on the same target.
        /// </summary>
        public static T ConvertDelegate<T>(Delegate source) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), source.Target, source.Method);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => registered.Add(typeof(T));
        internal static bool IsRegistered(Type type) => registered.Contains(type);
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}
