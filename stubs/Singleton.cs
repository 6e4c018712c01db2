// Stand-in for the host application's Singleton library: one lazily made T per process.
using System;

namespace Singleton
{
    public static class NormalSingleton<T> where T : new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());

        public static T Instance
        {
            get { return instance.Value; }
        }
    }
}
