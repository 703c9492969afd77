// Stand-in SSMS host: the automation object (EnvDTE.DTE / EnvDTE80.DTE2) that the add-in gets, answering only what it asks:
// MainWindow.HWnd, Application, ActiveDocument.Object() -> TextDocument.EndPoint.CreateEditPoint().Insert(text).
// Made with transparent proxies, so the large COM interfaces need not be written out.
using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace SsmsHost
{
	internal class AutomationObject : RealProxy, IRemotingTypeInfo
	{
		private readonly Func<string, object[], object> _member;

		private AutomationObject(string typeName, Func<string, object[], object> member) : base(typeof(MarshalByRefObject))
		{
			TypeName = typeName;
			_member = member;
		}

		public string TypeName { get; set; }

		/// <summary>
		/// Every interface cast succeeds, so the proxy passes for any interface the add-in asks
		/// for, whereas a real COM object answers only those it implements.
		/// </summary>
		public bool CanCastTo(Type fromType, object o) => fromType.IsInterface;

		/// <summary>An object answering interface members by name ("get_X" for properties); unknown ones give the default value.</summary>
		public static object Create(string typeName, Func<string, object[], object> member)
			=> new AutomationObject(typeName, member).GetTransparentProxy();

		public override IMessage Invoke(IMessage msg)
		{
			var call = (IMethodCallMessage)msg;
			var method = (MethodInfo)call.MethodBase;
			try
			{
				var result = _member(call.MethodName, call.Args);
				if (result == null && method.ReturnType.IsValueType && method.ReturnType != typeof(void))
					result = Activator.CreateInstance(method.ReturnType);
				else if (result != null && method.ReturnType.IsValueType && result.GetType() != method.ReturnType)
					result = Convert.ChangeType(result, method.ReturnType);
				return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
			}
			catch (Exception ex)
			{
				return new ReturnMessage(ex, call);
			}
		}

		/// <summary>The host's DTE.</summary>
		public static object CreateDte(HostForm host)
		{
			object dte = null;
			var window = Create("Window", (name, args) => name == "get_HWnd" ? (object)host.Handle : name == "get_Caption" ? host.Text : null);
			var editPoint = Create("EditPoint", (name, args) =>
			{
				if (name == "Insert")
					host.InsertIntoActiveQuery((string)args[0]);
				return null;
			});
			var endPoint = Create("TextPoint", (name, args) => name == "CreateEditPoint" ? editPoint : null);
			var textDocument = Create("TextDocument", (name, args) => name == "get_EndPoint" ? endPoint : null);
			var document = Create("Document", (name, args) => name == "Object" ? textDocument : name == "get_Name" ? host.ActiveQueryName : null);
			// DTE members other than these give null, or a value type's default, in this stub,
			// whereas the real DTE implements them.
			dte = Create("DTE", (name, args) => name switch
			{
				"get_MainWindow" => window,
				"get_Application" => dte,
				"get_DTE" => dte,
				"get_ActiveDocument" => host.ActiveQueryName == null ? null : document,
				"get_Name" => "SsmsHost",
				"get_Version" => typeof(HostForm).Assembly.GetName().Version.ToString(),
				"get_FullName" => typeof(HostForm).Assembly.Location,
				_ => null
			});
			return dte;
		}
	}
}
