// Stand-in for the CookComputing.XmlRpc library (XML-RPC wire format and request handling), see README.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    public static class XmlRpcServer
    {
        /// <summary>
        /// Reads a methodCall from request, runs target's public instance method of that name and
        /// writes the methodResponse, or a fault when the method is missing or throws.
        /// </summary>
        public static void Invoke(object target, Stream request, Stream response)
        {
            XElement body;
            try
            {
                XElement call = XDocument.Load(request).Root;
                string name = (string)call.Element("methodName");
                XElement[] args = XmlRpcWire.Params(call);
                // Dispatches to any public instance method that matches the name and parameter
                // count; the library serves only methods marked with XmlRpcMethod, under the name
                // that attribute gives.
                MethodInfo method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
                if (method == null)
                {
                    throw new MissingMethodException(target.GetType().Name, name);
                }
                ParameterInfo[] parameters = method.GetParameters();
                object[] values = new object[args.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    values[i] = XmlRpcWire.FromValue(args[i], parameters[i].ParameterType);
                }
                object result = method.Invoke(target, values);
                body = new XElement("params");
                if (method.ReturnType != typeof(void))
                {
                    body.Add(new XElement("param", XmlRpcWire.ToValue(result)));
                }
            }
            catch (Exception e)
            {
                Exception cause = e is TargetInvocationException ? e.InnerException : e;
                body = new XElement("fault", XmlRpcWire.ToValue(new XmlRpcWire.Fault { faultCode = 1, faultString = cause.Message }));
            }
            new XDocument(new XElement("methodResponse", body)).Save(response);
        }
    }

    /// <summary>
    /// XML-RPC values: i4/int, boolean, string, double, nil, arrays, and structs made from the public
    /// fields of a class.
    /// </summary>
    internal static class XmlRpcWire
    {
        internal class Fault
        {
            public int faultCode;
            public string faultString;
        }

        public static XElement[] Params(XElement message)
        {
            return message.Elements("params").Elements("param").Elements("value").ToArray();
        }

        public static object ReadResponse(XElement response, Type type)
        {
            XElement fault = response.Element("fault");
            if (fault != null)
            {
                Fault f = (Fault)FromValue(fault.Element("value"), typeof(Fault));
                throw new XmlRpcFaultException(f.faultCode, f.faultString);
            }
            if (type == typeof(void))
            {
                return null;
            }
            XElement[] values = Params(response);
            if (values.Length == 0)
            {
                throw new InvalidDataException("XML-RPC response has no value");
            }
            return FromValue(values[0], type);
        }

        public static XElement ToValue(object v)
        {
            XElement inner;
            if (v == null)
            {
                inner = new XElement("nil");
            }
            else if (v is int)
            {
                inner = new XElement("i4", v);
            }
            else if (v is bool)
            {
                inner = new XElement("boolean", (bool)v ? 1 : 0);
            }
            else if (v is string)
            {
                inner = new XElement("string", v);
            }
            else if (v is double)
            {
                inner = new XElement("double", v);
            }
            else if (v is Array)
            {
                inner = new XElement("array", new XElement("data", ((Array)v).Cast<object>().Select(ToValue)));
            }
            else
            {
                inner = new XElement("struct", v.GetType().GetFields().Select(
                    f => new XElement("member", new XElement("name", f.Name), ToValue(f.GetValue(v)))));
            }
            return new XElement("value", inner);
        }

        public static object FromValue(XElement value, Type type)
        {
            XElement inner = value.Elements().FirstOrDefault();
            object scalar;
            switch (inner == null ? "string" : inner.Name.LocalName)
            {
                case "nil":
                    return null;
                case "array":
                    Type elementType = type.IsArray ? type.GetElementType() : typeof(object);
                    XElement[] items = inner.Elements("data").Elements("value").ToArray();
                    Array array = Array.CreateInstance(elementType, items.Length);
                    for (int i = 0; i < items.Length; i++)
                    {
                        array.SetValue(FromValue(items[i], elementType), i);
                    }
                    return array;
                case "struct":
                    object o = Activator.CreateInstance(type);
                    foreach (XElement member in inner.Elements("member"))
                    {
                        FieldInfo field = type.GetField((string)member.Element("name"));
                        if (field != null)
                        {
                            field.SetValue(o, FromValue(member.Element("value"), field.FieldType));
                        }
                    }
                    return o;
                case "i4":
                case "int":
                    scalar = int.Parse(inner.Value, CultureInfo.InvariantCulture);
                    break;
                case "boolean":
                    scalar = inner.Value.Trim() == "1";
                    break;
                case "double":
                    scalar = double.Parse(inner.Value, CultureInfo.InvariantCulture);
                    break;
                default:
                    scalar = value.Value;
                    break;
            }
            return type == typeof(object) ? scalar : Convert.ChangeType(scalar, type, CultureInfo.InvariantCulture);
        }
    }
}
