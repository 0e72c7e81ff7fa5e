// Stand-in plumbing: shows a plain object of the stand-ins as the COM interfaces its class stands
// for (System.Runtime.Remoting's RealProxy). A call arrives by name (a property X as get_X, an
// event as add_X and remove_X) and goes to the object's public member of that name, so each
// stand-in class declares only the members the extension calls.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace StandIns
{
    public class Dispatcher : RealProxy, IRemotingTypeInfo
    {
        private static readonly ConditionalWeakTable<object, object> proxies = new ConditionalWeakTable<object, object>();
        private readonly object target;

        private Dispatcher(object target) : base(typeof(MarshalByRefObject))
        {
            this.target = target;
        }

        /// <summary>The one proxy of the object, so that the same object always compares equal.</summary>
        public static object For(object target) => target == null ? null : proxies.GetValue(target, x => new Dispatcher(x).GetTransparentProxy());

        /// <summary>The object behind a proxy, or the object itself.</summary>
        public static object Unwrap(object value) => RemotingServices.IsTransparentProxy(value) && RemotingServices.GetRealProxy(value) is Dispatcher dispatcher ? dispatcher.target : value;

        public string TypeName { get; set; }

        /// <summary>
        /// The COM interfaces the object's class stands for, and what the object itself is; so a
        /// generic interface (IEnumerable&lt;T&gt;) only if the object has it, and enumerating falls
        /// back to the COM enumeration.
        /// </summary>
        public bool CanCastTo(Type fromType, object o) => fromType.IsInstanceOfType(target)
            || target.GetType().GetCustomAttribute<StandsForAttribute>()?.Interfaces.Contains(fromType.FullName) == true;

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            object[] args = call.Args.Select(Unwrap).ToArray();
            MethodInfo method = target.GetType().GetMethods().FirstOrDefault(x => x.Name == call.MethodName && x.GetParameters().Length == args.Length);
            if (method == null)
                return new ReturnMessage(new MissingMethodException(target.GetType().Name, call.MethodName), call);
            try
            {
                object result = method.Invoke(target, args);
                object[] outArgs = args.Select(Wrap).ToArray();
                return new ReturnMessage(Wrap(result), outArgs, outArgs.Length, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException ex)
            {
                return new ReturnMessage(ex.InnerException, call);
            }
        }

        /// <summary>
        /// Automation objects go back as proxies, in arrays and enumerations too.
        /// </summary>
        private static object Wrap(object value)
        {
            switch (value)
            {
                case Automation automation:
                    return For(automation);
                case object[] array when array.Any(x => x is Automation):
                    return array.Select(Wrap).ToArray();
                case IEnumerator enumerator:
                    return new Enumerator(enumerator);
                default:
                    return value;
            }
        }

        private class Enumerator : IEnumerator
        {
            private readonly IEnumerator inner;
            public Enumerator(IEnumerator inner) => this.inner = inner;
            public object Current => Wrap(inner.Current);
            public bool MoveNext() => inner.MoveNext();
            public void Reset() => inner.Reset();
        }
    }

    /// <summary>The COM interfaces (full names) that a stand-in class stands for.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class StandsForAttribute : Attribute
    {
        public StandsForAttribute(params string[] interfaces) => Interfaces = interfaces;

        public string[] Interfaces { get; }
    }

    /// <summary>
    /// A stand-in of an automation object of the host, which the extension only sees through its
    /// proxy.
    /// </summary>
    public abstract class Automation
    {
    }
}
