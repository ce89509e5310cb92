// Stand-in for Visual Studio's automation model (EnvDTE): hands out the served EnvDTE interfaces
// over small plain classes, so that no interface needs all its members written. A call on an
// interface member is dispatched by name to the plain class: a method of that name, else the
// property (get_/set_) or event (add_/remove_) it names.
using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace ObroVik.StandIns
{
	public sealed class Automation : RealProxy, IRemotingTypeInfo
	{
		private readonly object target;
		private readonly Type[] types;

		private Automation(object target, Type[] types) : base(typeof(MarshalByRefObject))
		{
			this.target = target;
			this.types = types;
		}

		/// <summary>
		/// The object as the interfaces given (and the interfaces they derive from).
		/// </summary>
		public static object Wrap(object target, params Type[] types)
		{
			if (target == null || RemotingServices.IsTransparentProxy(target))
				return target;
			return new Automation(target, types).GetTransparentProxy();
		}

		public static T As<T>(object target)
		{
			return (T)Wrap(target, typeof(T));
		}

		/// <summary>
		/// The plain object behind an interface handed out by Wrap.
		/// </summary>
		public static object Unwrap(object value)
		{
			Automation proxy = value != null && RemotingServices.IsTransparentProxy(value)
				? RemotingServices.GetRealProxy(value) as Automation : null;
			return proxy != null ? proxy.target : value;
		}

		public bool CanCastTo(Type fromType, object o)
		{
			// EnvDTE gives an object two interfaces, such as DTE and _DTE, that don't derive from
			// each other.
			foreach (Type type in types)
			{
				if (fromType.IsAssignableFrom(type) || (fromType.Namespace == type.Namespace && fromType.Name == "_" + type.Name))
					return true;
			}
			return fromType.IsInstanceOfType(target);
		}

		public string TypeName
		{
			get { return types[0].FullName; }
			set { }
		}

		public override IMessage Invoke(IMessage msg)
		{
			IMethodCallMessage call = (IMethodCallMessage)msg;
			try
			{
				object result = Dispatch(call.MethodBase, call.MethodName, call.Args);
				Type returnType = ((MethodInfo)call.MethodBase).ReturnType;
				if (returnType.IsInterface && !returnType.IsInstanceOfType(result))
					result = Wrap(result, returnType);
				return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
			}
			catch (TargetInvocationException e)
			{
				return new ReturnMessage(e.InnerException, call);
			}
			catch (Exception e)
			{
				return new ReturnMessage(e, call);
			}
		}

		private object Dispatch(MethodBase member, string name, object[] args)
		{
			Type type = target.GetType();
			if (member.DeclaringType == typeof(object))
			{
				if (name == "Equals")
					return target.Equals(Unwrap(args[0]));
				return member.Invoke(target, args);
			}
			foreach (MethodInfo method in type.GetMethods())
			{
				if (method.Name == name && method.GetParameters().Length == args.Length)
					return method.Invoke(target, args);
			}
			string rest = name.Substring(name.IndexOf('_') + 1);
			PropertyInfo property = type.GetProperty(rest);
			if (property != null && name.StartsWith("get_"))
				return property.GetValue(target, null);
			if (property != null && name.StartsWith("set_"))
			{
				property.SetValue(target, args[0], null);
				return null;
			}
			EventInfo evt = type.GetEvent(rest);
			if (evt != null && name.StartsWith("add_"))
			{
				evt.AddEventHandler(target, (Delegate)args[0]);
				return null;
			}
			if (evt != null && name.StartsWith("remove_"))
			{
				evt.RemoveEventHandler(target, (Delegate)args[0]);
				return null;
			}
			throw new NotImplementedException("The Visual Studio stand-in has no " + type.Name + "." + name + ".");
		}
	}
}
