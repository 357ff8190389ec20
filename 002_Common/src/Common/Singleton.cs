/*
 * Lazily creates one instance per type argument on first Instance access; Lazy<T> makes that
 * creation thread-safe.
 */
using System;

namespace Common
{
    public class Singleton<Type> where Type : class, new()
    {
        private static readonly Lazy<Type> lazy = new Lazy<Type>(() => new Type());
        public static Type Instance { get { return lazy.Value; } }
        protected Singleton() { }
    }
}
