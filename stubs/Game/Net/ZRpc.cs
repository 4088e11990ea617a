// Stand-in for the game's ZRpc (assembly_valheim): named remote calls over one socket; Invoke serialises the method hash and arguments into a ZPackage and hands it to the socket, Update reads packages and calls the registered handlers.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZRpc : IDisposable
{
    public interface RpcMethodBase
    {
        void Invoke(ZRpc rpc, ZPackage pkg);
    }

    public class RpcMethod : RpcMethodBase
    {
        public delegate void Method(ZRpc RPC);

        readonly Method m_action;

        public RpcMethod(Method action)
        {
            m_action = action;
        }

        public void Invoke(ZRpc rpc, ZPackage pkg) => m_action(rpc);
    }

    class RpcMethod<T> : RpcMethodBase
    {
        readonly Action<ZRpc, T> m_action;
        public RpcMethod(Action<ZRpc, T> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg) => m_action(rpc, (T)ReadParameter(typeof(T), pkg));
    }

    class RpcMethod<T, U> : RpcMethodBase
    {
        readonly Action<ZRpc, T, U> m_action;
        public RpcMethod(Action<ZRpc, T, U> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg)
        {
            var t = (T)ReadParameter(typeof(T), pkg);
            var u = (U)ReadParameter(typeof(U), pkg);
            m_action(rpc, t, u);
        }
    }

    class RpcMethod<T, U, V> : RpcMethodBase
    {
        readonly Action<ZRpc, T, U, V> m_action;
        public RpcMethod(Action<ZRpc, T, U, V> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg)
        {
            var t = (T)ReadParameter(typeof(T), pkg);
            var u = (U)ReadParameter(typeof(U), pkg);
            var v = (V)ReadParameter(typeof(V), pkg);
            m_action(rpc, t, u, v);
        }
    }

    class RpcMethod<T, U, V, B> : RpcMethodBase
    {
        readonly Action<ZRpc, T, U, V, B> m_action;
        public RpcMethod(Action<ZRpc, T, U, V, B> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg)
        {
            var t = (T)ReadParameter(typeof(T), pkg);
            var u = (U)ReadParameter(typeof(U), pkg);
            var v = (V)ReadParameter(typeof(V), pkg);
            var b = (B)ReadParameter(typeof(B), pkg);
            m_action(rpc, t, u, v, b);
        }
    }

    public enum ErrorCode
    {
        Success,
        Disconnected,
        IncompatibleVersion
    }

    ISocket m_socket;
    readonly Dictionary<int, RpcMethodBase> m_functions = new Dictionary<int, RpcMethodBase>();
    readonly Dictionary<int, string> m_names = new Dictionary<int, string>();

    /// <summary>Names of calls received that no handler was registered for (newest last).</summary>
    public readonly List<string> m_unhandled = new List<string>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public void Dispose()
    {
        if (m_socket != null)
        {
            m_socket.Dispose();
            m_socket = null;
        }
    }

    public ISocket GetSocket() => m_socket;

    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    /// <summary>Receives every package waiting on the socket and runs its handler.</summary>
    public ErrorCode Update(float dt)
    {
        // The dt argument is never used in this stub, and the method only drains the socket and
        // dispatches. Valheim's ZRpc.Update adds dt to its timers: it sends regular ping packages
        // and reports Disconnected when no answer has come within its timeout. Because this stub
        // sends no pings, a package whose method hash is 0 finds no handler here and is only
        // recorded in m_unhandled.
        if (m_socket == null || !m_socket.IsConnected())
            return ErrorCode.Disconnected;
        for (ZPackage pkg = m_socket.Recv(); pkg != null; pkg = m_socket?.Recv())
        {
            HandlePackage(pkg);
            if (m_socket == null || !m_socket.IsConnected())
                break;
        }
        return ErrorCode.Success;
    }

    void HandlePackage(ZPackage package)
    {
        int hash = package.ReadInt();
        if (m_functions.TryGetValue(hash, out RpcMethodBase method))
        {
            method.Invoke(this, package);
            return;
        }
        m_unhandled.Add(m_names.TryGetValue(hash, out string name) ? name : hash.ToString());
    }

    public void Register(string name, RpcMethod.Method f) => Add(name, new RpcMethod(f));

    public void Register<T>(string name, Action<ZRpc, T> f) => Add(name, new RpcMethod<T>(f));

    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => Add(name, new RpcMethod<T, U>(f));

    void Add(string name, RpcMethodBase method)
    {
        int hash = name.GetStableHashCode();
        m_functions[hash] = method;
        m_names[hash] = name;
    }

    public void Unregister(string name)
    {
        int hash = name.GetStableHashCode();
        m_functions.Remove(hash);
    }

    /// <summary>Sends a call: the method's hash, then the arguments, in one package.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected())
            return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, ref pkg);
        m_socket.Send(pkg);
    }

    // ---- argument coding ---------------------------------------------------------------

    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        if (parameters == null)
            return;
        foreach (object parameter in parameters)
            WriteParameter(parameter, pkg);
    }

    static void WriteParameter(object parameter, ZPackage pkg)
    {
        switch (parameter)
        {
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case ulong v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case short v: pkg.Write(v); break;
            case ushort v: pkg.Write(v); break;
            case char v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Vector2i v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case List<string> list:
                pkg.Write(list.Count);
                foreach (string s in list)
                    pkg.Write(s);
                break;
            case null:
                throw new ArgumentNullException(nameof(parameter), "A null argument cannot be sent.");
            default:
                throw new ArgumentException("Cannot send an argument of type " + parameter.GetType().FullName);
        }
    }

    internal static object ReadParameter(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(short)) return pkg.ReadShort();
        if (type == typeof(ushort)) return pkg.ReadUShort();
        if (type == typeof(char)) return pkg.ReadChar();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Vector2i)) return pkg.ReadVector2i();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(List<string>))
        {
            int count = pkg.ReadInt();
            var list = new List<string>(Math.Max(0, count));
            for (int i = 0; i < count; i++)
                list.Add(pkg.ReadString());
            return list;
        }
        throw new ArgumentException("Cannot receive an argument of type " + type.FullName);
    }
}
