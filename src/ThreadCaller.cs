using System.Reflection;
using System.Threading;

namespace DalnoVan.Utils.System
{
    public static class ThreadCaller
    {
        /// <summary>
        /// Finds static methods, public or not.
        /// </summary>
        public const BindingFlags StaticMethodFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Invokes the method on a new thread and returns at once.
        /// </summary>
        public static void CallThreadedMethod(object target, MethodInfo method, object[] parameters)
        {
            Thread thread = new Thread(delegate() { method.Invoke(target, parameters); });
            thread.Start();
        }
    }
}
