// Part of the stand-in for Visual Studio (see VsHost.cs). Makes an object of an EnvDTE interface
// whose calls go to the same-named public members of a small stand-in class: property Name is
// get_Name, event ItemAdded is add_ItemAdded, FileNames[i] is get_FileNames(short). A call of
// any other member throws NotImplementedException with its name.
namespace VisualStudioHost
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Remoting.Messaging;
    using System.Runtime.Remoting.Proxies;

    public class ComStub : RealProxy
    {
        private readonly object _target;

        private ComStub(Type type, object target) : base(type)
        {
            _target = target;
        }

        public static T Wrap<T>(object target)
        {
            return (T)new ComStub(typeof(T), target).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = _target.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == call.MethodName && m.GetParameters().Length == call.ArgCount);
            if (method == null)
            {
                return new ReturnMessage(new NotImplementedException(call.MethodBase.DeclaringType.Name + "." + call.MethodName), call);
            }

            try
            {
                return new ReturnMessage(method.Invoke(_target, call.Args), null, 0, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException e)
            {
                return new ReturnMessage(e.InnerException, call);
            }
        }
    }

    /// <summary>A stand-in class that answers for the EnvDTE interface T through Com.</summary>
    public abstract class Stub<T> where T : class
    {
        protected Stub()
        {
            Com = ComStub.Wrap<T>(this);
        }

        public T Com { get; private set; }
    }
}
