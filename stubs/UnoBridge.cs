// Stand-in for LibreOffice's .NET bridge (cli_basetypes, cli_ure, cli_cppuhelper), which exists for
// Windows only: not LibreOffice's code. It does no spreadsheet work of its own and hands every
// call on to a real LibreOffice through the Python helper unobridge.py (python3-uno).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Web.Script.Serialization;
using unoidl.com.sun.star.uno;

namespace uno
{
    public struct Any
    {
        internal readonly Type type;
        public object Value { get; }

        public Any(object value) : this(null, value) { }

        public Any(Type type, object value)
        {
            this.type = type;
            Value = value;
        }
    }
}

namespace uno.util
{
    public static class Bootstrap
    {
        //starts the helper, which starts a headless office, and returns the office's context
        public static XComponentContext bootstrap()
        {
            // Unlike the real bridge, which starts soffice itself, this stub gets the context from
            // the python3 helper, so an office must be reachable that way.
            return (XComponentContext)UnoProxy.Start();
        }
    }

    //a UNO object of the office: each call goes to the helper's object with the same id
    class UnoProxy : RealProxy, IRemotingTypeInfo
    {
        static Process helper;
        static StreamWriter toHelper;
        static StreamReader fromHelper;
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        readonly int id;

        UnoProxy(int id) : base(typeof(MarshalByRefObject))
        {
            this.id = id;
        }

        public string TypeName { get; set; }

        /// <summary>
        /// Every cast succeeds here, unlike the real bridge, where casting a proxy to an interface
        /// the office object lacks fails at once; here the fault only shows when a method is called
        /// and the helper answers with an error.
        /// </summary>
        public bool CanCastTo(Type fromType, object o)
        {
            return true;
        }

        internal static object Start()
        {
            string dir = Path.GetDirectoryName(typeof(UnoProxy).Assembly.Location);
            ProcessStartInfo info = new ProcessStartInfo("/usr/bin/python3", "\"" + Path.Combine(dir, "unobridge.py") + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            helper = Process.Start(info);
            toHelper = new StreamWriter(helper.StandardInput.BaseStream, new UTF8Encoding(false));
            fromHelper = helper.StandardOutput;
            AppDomain.CurrentDomain.ProcessExit += delegate
            {
                toHelper.Close();
                helper.WaitForExit();
            };
            return Decode(json.DeserializeObject(fromHelper.ReadLine()));
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            Dictionary<string, object> request = new Dictionary<string, object>();
            request["o"] = id;
            request["m"] = call.MethodName;
            request["a"] = Encode(call.Args);
            toHelper.WriteLine(json.Serialize(request));
            toHelper.Flush();
            Dictionary<string, object> answer = (Dictionary<string, object>)json.DeserializeObject(fromHelper.ReadLine());
            if (answer.ContainsKey("e"))
                return new ReturnMessage(UnoException((string)answer["e"], (string)answer["m"]), call);
            Type returnType = ((MethodInfo)call.MethodBase).ReturnType;
            object result = Decode(answer["r"]);
            if (returnType == typeof(uno.Any)) result = new uno.Any(result);
            else if (result != null && returnType.IsPrimitive) result = Convert.ChangeType(result, returnType);
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }

        static System.Exception UnoException(string typeName, string message)
        {
            Type type = typeof(UnoProxy).Assembly.GetType("unoidl." + typeName);
            if (type != null)
                return (System.Exception)Activator.CreateInstance(type, message);
            // A UNO exception type this assembly does not declare arrives as a plain
            // System.Exception with the type name in its message, where the real bridge would
            // throw that UNO exception type.
            return new System.Exception(typeName + ": " + message);
        }

        //C# values to JSON: objects by id, structs and typed Any under their UNO type names
        static object Encode(object value)
        {
            if (value == null || value is string || value.GetType().IsPrimitive) return value;
            Dictionary<string, object> coded = new Dictionary<string, object>();
            if (RemotingServices.IsTransparentProxy(value))
                coded["$o"] = ((UnoProxy)RemotingServices.GetRealProxy(value)).id;
            else if (value is uno.Any)
            {
                uno.Any any = (uno.Any)value;
                coded["$a"] = any.type != null && any.type.FullName.StartsWith("unoidl.") ? any.type.FullName.Substring(7) : null;
                coded["v"] = Encode(any.Value);
            }
            else if (value is IList)
            {
                List<object> list = new List<object>();
                foreach (object item in (IList)value) list.Add(Encode(item));
                return list;
            }
            else
            {
                coded["$s"] = value.GetType().FullName.Substring(7);
                foreach (FieldInfo field in value.GetType().GetFields()) coded[field.Name] = Encode(field.GetValue(value));
            }
            return coded;
        }

        static object Decode(object value)
        {
            Dictionary<string, object> coded = value as Dictionary<string, object>;
            if (coded == null) return value;
            if (coded.ContainsKey("$o")) return new UnoProxy((int)coded["$o"]).GetTransparentProxy();
            Type type = typeof(UnoProxy).Assembly.GetType("unoidl." + coded["$s"]);
            object result = Activator.CreateInstance(type);
            foreach (FieldInfo field in type.GetFields())
            {
                object item = Decode(coded[field.Name]);
                field.SetValue(result, field.FieldType.IsPrimitive ? Convert.ChangeType(item, field.FieldType) : item);
            }
            return result;
        }
    }
}
