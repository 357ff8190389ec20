/*
 * Keeps one instance per type argument, made by Activator on the first read of Instance. Lazy's
 * default mode runs that factory only once, even when threads race.
 */
using System;

namespace Common
{
    //使用Lazy作为参数
    //where Type : class,new()这两个限制是因为Activator.CreateInstance反射中没有参数,有参数的话需要增加
    public class Singleton<Type> where Type : class, new()
    {
        protected Singleton() { }

        private static readonly Lazy<Type> lazy = new Lazy<Type>(() => Activator.CreateInstance<Type>());
        public static Type Instance { get { return lazy.Value; } }
    }
}
