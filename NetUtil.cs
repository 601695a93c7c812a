/*
 * Turns host text typed by a user into a bare host and an optional port, resolves it to addresses,
 * and opens a TCP connection with a time limit. Connect calls Resolve, which returns a literal
 * address as-is or a DNS list with IPv4 before IPv6. Connect then tries each address in that order
 * using BeginConnect and a wait handle, and returns the first connected socket together with the
 * address used. Endpoint and Text format addresses for messages, and Reason turns a caught
 * exception into readable text. The class keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace LanCast
{
    // 主机名解析 + IPv4/IPv6地址规范化 + 带超时的连接
    static class NetUtil
    {
        // 规整用户在环境里常填的各种写法：
        //   192.168.22.118   fe80::ba0d:f2ff:fe77:1f72%12   [fe80::1]:5959   fe80::1%12:5959
        //   计算机名         http://192.168.22.118:5959/   fe80::1%12
        // IPv6 不能随便当 "主机:端口" 切割，它自己就带冒号，必须保留完整
        internal static string CleanHost(string input, ref int port)
        {
            // Null or whitespace-only input returns "", which callers treat as no host given.
            string h = input == null ? "" : input.Trim();
            if (h.Length == 0)
            {
                return "";
            }

            int scheme = h.IndexOf("://", StringComparison.Ordinal);

            if (scheme > 0)
            {
                h = h.Substring(scheme + 3);
            }

            int slash = h.IndexOf('/');

            if (slash >= 0)
            {
                h = h.Substring(0, slash);
            }

            h = h.Trim();

            // [IPv6]:端口
            if (h.StartsWith("["))
            {
                int rb = h.IndexOf(']');

                // "[fe80::1]:5959" gives rb = 8, addr "fe80::1", rest ":5959" and port 5959; with
                // no port, or a bad one, after the bracket the port argument is left unchanged.
                if (rb > 0)
                {
                    string addr = h.Substring(1, rb - 1);
                    string rest = h.Substring(rb + 1).Trim();

                    if (rest.StartsWith(":") && rest.Length > 1)
                    {
                        TakePort(rest.Substring(1), ref port);
                    }

                    return addr;
                }

                // 不完整的 [..，只把外面那对括号去掉，别删字母数字
                h = h.Trim(new char[] { '[', ']' });
            }

            int colon = h.IndexOf(':');

            // 只有一个冒号（IPv4:port 或 主机:port），明确带端口才去掉
            // 两个以上的冒号一定是 IPv6 + 接口号，原样保留
            if (colon > 0 && h.IndexOf(':', colon + 1) < 0)
            {
                string tail = h.Substring(colon + 1);
                int p = 0;

                TakePort(tail, ref p);

                if (p > 0)
                {
                    port = p;

                    return h.Substring(0, colon);
                }
            }

            return h;
        }

        private static void TakePort(string text, ref int port)
        {
            int p;

            // The port is changed only when the whole text is an integer from 1 to 65535.
            if (int.TryParse(text, out p) && p > 0 && p <= 65535)
            {
                port = p;
            }
        }

        // ---------------------------------------------------------------

        // 把主机名解析成可用的 IP 列表；排序时 IPv4 在前，兼容老主机和只有 v4 的环境
        internal static IPAddress[] Resolve(string host, out string error)
        {
            error = null;

            // 字面量 IPv4/IPv6 直接返回，别走 DNS
            IPAddress literal;

            // A literal address, including one with a scope such as "fe80::1%12", skips DNS and is
            // the only entry returned.
            if (IPAddress.TryParse(host, out literal))
            {
                return new IPAddress[] { literal };
            }

            try
            {
                IPAddress[] all = Dns.GetHostAddresses(host);
                List<IPAddress> v4 = new List<IPAddress>();
                List<IPAddress> v6 = new List<IPAddress>();

                for (int i = 0; i < all.Length; i++)
                {
                    // Addresses of any other family are dropped.
                    if (all[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                        v4.Add(all[i]);
                    }
                    else if (all[i].AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        v6.Add(all[i]);
                    }
                }

                v4.AddRange(v6);

                // An empty array still comes back here with the error set; Connect checks the
                // length, not the error.
                if (v4.Count == 0)
                {
                    error = "域名 " + host + " 没有解析到可用地址";
                }

                return v4.ToArray();
            }
            catch (Exception ex)
            {
                // Any DNS exception becomes an empty array plus a message, so callers never see it
                // thrown.
                error = "无法解析 " + host + "：" + ex.Message;

                return new IPAddress[0];
            }
        }

        // ---------------------------------------------------------------

        // 带超时的 TCP 连接，逐个尝试解析出的地址（同一主机可能既有 v4 又有 v6）
        internal static Socket Connect(string host, int port, int timeoutMs, out IPAddress used, out string error)
        {
            used = null;
            error = null;

            IPAddress[] addrs = Resolve(host, out error);

            if (addrs.Length == 0)
            {
                return null;
            }

            string last = null;

            for (int i = 0; i < addrs.Length; i++)
            {
                Socket s = null;

                try
                {
                    s = new Socket(addrs[i].AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    s.NoDelay = true;

                    IAsyncResult ar = s.BeginConnect(addrs[i], port, null, null);

                    // A timeout is raised as TimeoutException so Reason can report it; the catch
                    // below then closes the half-open socket before the next address is tried.
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs, false))
                    {
                        throw new TimeoutException("连接超时");
                    }

                    // A refused or unreachable connection is rethrown here as a SocketException.
                    s.EndConnect(ar);

                    // 正式连上后设定单次读写的等待时间
                    s.ReceiveTimeout = 20000;
                    s.SendTimeout = 10000;

                    used = addrs[i];

                    return s;
                }
                catch (Exception ex)
                {
                    // Each failure overwrites last, so the message returned describes only the
                    // final address tried.
                    last = Endpoint(addrs[i], port) + "：" + Reason(ex, addrs[i], port);

                    try
                    {
                        if (s != null)
                        {
                            s.Close();
                        }
                    }
                    catch
                    {
                    }
                }
            }

            error = last;

            return null;
        }

        // [addr]:port 给 IPv6 用，日志里才分得清哪段是端口
        internal static string Endpoint(IPAddress a, int port)
        {
            if (a.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return Text(a) + ":" + port;
            }

            return "[" + Text(a) + "]:" + port;
        }

        internal static string Text(IPAddress a)
        {
            if (a == null)
            {
                return "?";
            }

            // IPv4 映射地址（::ffff:1.2.3.4）按真正的 v4 写，不然界面上看不出它是 v6 套来的
            if (a.AddressFamily == AddressFamily.InterNetworkV6)
            {
                byte[] b = a.GetAddressBytes();

                if (b.Length == 16)
                {
                    bool prefix = true;

                    // The mapped form is ten zero bytes, then 0xff 0xff, then the four IPv4 bytes,
                    // which are rebuilt into an IPv4 address for display.
                    for (int i = 0; i < 10; i++)
                    {
                        if (b[i] != 0)
                        {
                            prefix = false;

                            break;
                        }
                    }

                    if (prefix && b[10] == 0xff && b[11] == 0xff)
                    {
                        return new IPAddress(new byte[] { b[12], b[13], b[14], b[15] }).ToString();
                    }
                }
            }

            return a.ToString();
        }

        private static string Reason(Exception ex, IPAddress addr, int port)
        {
            SocketException se = ex as SocketException;

            if (se != null)
            {
                // Common socket failures are turned into hints about listening, firewall, routing
                // or IPv6 support; any other code falls back to the system message.
                switch (se.SocketErrorCode)
                {
                    case SocketError.ConnectionRefused:
                        return "目标没有在广播（端口 " + port + " 没有监听），或防火墙拦住了";

                    case SocketError.TimedOut:
                        return "连接超时（IP 不存在、不在同一网段，或防火墙丢包）";

                    case SocketError.NetworkUnreachable:
                    case SocketError.HostUnreachable:
                        return "网络不可达（检查是否同一局域网 / 路由是否可达）";

                    case SocketError.AddressFamilyNotSupported:
                        return "本机未启用 IPv6 协议栈";

                    default:
                        return se.Message;
                }
            }

            if (ex is TimeoutException)
            {
                // The timeout raised in Connect on a link-local IPv6 address adds a hint about the
                // interface number.
                if (addr.AddressFamily == AddressFamily.InterNetworkV6 && addr.IsIPv6LinkLocal)
                {
                    return "连接超时（链路本地地址需要带接口号，例如 fe80::1%12）";
                }

                return "连接超时";
            }

            return ex.Message;
        }
    }
}
