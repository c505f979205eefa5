/*
 * Resolves a host name or address literal to one IPv4 or IPv6 address string by calling the
 * Winsock GetAddrInfoW function directly through P/Invoke. GetIpv4ByName and GetIpv6ByName handle
 * literals themselves and send other names to GetAddrInfoIpv4 or GetAddrInfoIpv6. Those pass a
 * family hint and the canonical-name flag to TryGetAddrInfo and turn a nonzero result into a
 * SocketException. TryGetAddrInfo walks the native addrinfo linked list, copies each sockaddr into
 * a SocketAddress, converts it to an IPAddress through a template endpoint and builds an
 * IPHostEntry. SafeFreeAddrInfo ties Winsock's lifetime to the native list: its constructor calls
 * WSAStartup, and releasing it frees the list and calls WSACleanup.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace BRIDATO.Util
{
    public class ACDDNS
    {
        private const string WS2_32 = "ws2_32.dll";

        /// <summary>
        /// Template endpoints used only to turn a raw SocketAddress into an IPAddress through
        /// Create; the port is never read. There is one per family so that each SocketAddress goes
        /// to the template of its own family.
        /// </summary>
        internal static IPEndPoint IPEndPoint_Any = new IPEndPoint(IPAddress.Any, 0);
        internal static IPEndPoint IPEndPoint_IPv6Any = new IPEndPoint(IPAddress.IPv6Any, 0);
        
        /// <summary>
        /// Every WSAStartup needs a matching WSACleanup; here both calls are made inside
        /// SafeFreeAddrInfo rather than by callers.
        /// </summary>
        [DllImport(WS2_32, SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern SocketError WSAStartup([In] short wVersionRequested, out WSAData lpWSAData);

        [DllImport(WS2_32, SetLastError = true)]
        internal static extern SocketError WSACleanup();

        public static string GetIpv4ByName(string hostName)
        {
            if (IPAddress.TryParse(hostName, out var ip))
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    return ip.ToString();
                if (ip.IsIPv4MappedToIPv6)
                    return ip.MapToIPv4().ToString();
                throw new BRIDATOException($"Connexion impossible avec une ipv6");
            }
            // A resolver failure has already thrown SocketException inside GetAddrInfoIpv4, so
            // this check only catches a successful lookup that produced no usable address.
            var hote = GetAddrInfoIpv4(hostName);
            if (hote?.AddressList == null || hote.AddressList.Length < 1)
            {
                throw new BRIDATOException("Aucune ipv4 trouvée");
            }
            
            return hote.AddressList[0].ToString();
        }
        
        internal static string GetIpv6ByName(string hostName)
        {
            if (IPAddress.TryParse(hostName, out var ip))
            {
                if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                    return ip.ToString();
                return ip.MapToIPv6().ToString();
            }
            // TryGetAddrInfo drops IPv6 entries when Socket.OSSupportsIPv6 is false, so a name can
            // resolve successfully and still leave an empty list, which leads to the exception
            // below.
            var hote = GetAddrInfoIpv6(hostName);
            if (hote?.AddressList == null || hote.AddressList.Length < 1)
            {
                throw new BRIDATOException("Aucune ipv6 trouvée");
            }

            return hote.AddressList[0].ToString();
        }

        #region AddInfo

        internal static IPHostEntry GetAddrInfoIpv6(string name)
        {
            SocketError errorCode = TryGetAddrInfo(name, AddressFamily.InterNetworkV6, out var hostinfo);
            // Resolver failures surface as SocketException carrying the native error code, not as
            // BRIDATOException.
            if (errorCode != SocketError.Success)
                throw new SocketException((int)errorCode);
            return hostinfo;
        }
        internal static IPHostEntry GetAddrInfoIpv4(string name)
        {
            var errorCode = TryGetAddrInfo(name, AddressFamily.InterNetwork, out var hostinfo);
            if (errorCode != SocketError.Success)
                throw new SocketException((int)errorCode);
            return hostinfo;
        }
        
        /// <summary>
        /// Requests AI_CANONNAME so that the entry's HostName can hold the canonical name when the
        /// resolver supplies one.
        /// </summary>
        static SocketError TryGetAddrInfo(string name, AddressFamily family, out IPHostEntry hostinfo) => TryGetAddrInfo(name, AddressInfoHints.AI_CANONNAME, family, out hostinfo);
        static unsafe SocketError TryGetAddrInfo(string name, AddressInfoHints flags, AddressFamily family, out IPHostEntry hostinfo)
        {
            SafeFreeAddrInfo ai = null;
            ArrayList addresses = new ArrayList();

            string canonical = null;

            // Only flags and family are set. The zero socket type and protocol mean any, as
            // getaddrinfo defines them.
            AddressInfo ainfoseed = new AddressInfo();
            ainfoseed.ai_flags = flags;
            ainfoseed.ai_family = family;
            try
            {
                // The marshaller creates the SafeFreeAddrInfo for the out parameter, and its
                // constructor runs WSAStartup, so the finally below must balance Winsock whether
                // or not the lookup succeeds.
                var errorCode = (SocketError)SafeFreeAddrInfo.GetAddrInfo(name, null, ref ainfoseed, out ai);

                // On failure the caller still gets an entry, empty apart from the queried name,
                // plus the native code; the finally still runs before the return.
                if (errorCode != SocketError.Success)
                {
                    hostinfo = new IPHostEntry();
                    hostinfo.HostName = name;
                    hostinfo.Aliases = Array.Empty<string>();
                    hostinfo.AddressList = Array.Empty<IPAddress>();
                    return errorCode;
                }

                // The raw pointer is used only inside this try block, before Close in the finally
                // frees the list.
                AddressInfo* pAddressInfo = (AddressInfo*)ai.DangerousGetHandle();

                // Follows ai_next until the null that ends the native list; the order of the list
                // is kept in the result.
                while (pAddressInfo != null)
                {
                    // Only the first non-null canonical name is kept. It is read as UTF-16 because
                    // GetAddrInfoW returns wide strings, even though the field is declared as
                    // sbyte*.
                    if (canonical == null && pAddressInfo->ai_canonname != null)
                    {
                        canonical = Marshal.PtrToStringUni((IntPtr)pAddressInfo->ai_canonname);
                    }
                    // Entries of any other family are skipped, and so are IPv6 entries when the OS
                    // lacks IPv6 support.
                    if (pAddressInfo->ai_family == AddressFamily.InterNetwork || (pAddressInfo->ai_family == AddressFamily.InterNetworkV6 && Socket.OSSupportsIPv6))
                    {
                        // Copies the ai_addrlen raw sockaddr bytes one by one into the
                        // SocketAddress, for example 16 bytes for a sockaddr_in or 28 for a
                        // sockaddr_in6.
                        SocketAddress address = new SocketAddress(pAddressInfo->ai_family, pAddressInfo->ai_addrlen);
                        for (int i = 0; i < pAddressInfo->ai_addrlen; i++)
                        {
                            address[i] = pAddressInfo->ai_addr[i];
                        }

                        if (pAddressInfo->ai_family == AddressFamily.InterNetwork)
                        {
                            addresses.Add(((IPEndPoint)IPEndPoint_Any.Create(address)).Address);
                        }
                        else
                        {
                            addresses.Add(((IPEndPoint)IPEndPoint_IPv6Any.Create(address)).Address);
                        }
                    }
                    pAddressInfo = pAddressInfo->ai_next;
                }
            }
            finally
            {
                // Cleanup unmanaged memory.
                if (ai != null)
                {
                    // Frees the native list, which also runs the WSACleanup paired with the
                    // constructor's WSAStartup; an invalid handle is never released, so its
                    // start is cleaned up here.
                    if (ai.IsInvalid)
                    {
                        WSACleanup();
                    }
                    ai.Close();
                }
            }

            // Success path: HostName falls back to the queried name, Aliases is always empty, and
            // the addresses are copied into a typed array in list order.
            hostinfo = new IPHostEntry();
            hostinfo.HostName = canonical != null ? canonical : name;
            hostinfo.Aliases = Array.Empty<string>();
            hostinfo.AddressList = new IPAddress[addresses.Count];
            addresses.CopyTo(hostinfo.AddressList);

            return SocketError.Success;
        }
        /// <summary>
        /// The handle is the head of the native addrinfo list; a handle of zero or -1 counts as
        /// invalid and is never passed to ReleaseHandle.
        /// </summary>
        internal sealed class SafeFreeAddrInfo : SafeHandleZeroOrMinusOneIsInvalid
        {
            private SafeFreeAddrInfo() : base(true)
            {
                //On appelle WSAStartup meme si le sockets ne sont pas utilisés directement 
                //(Utilisé dans l'api getaddrinfo)
                // 0x0202 requests Winsock version 2.2; the returned status is not checked.
                WSAStartup(0x0202, out _);
            }

            /// <summary>
            /// Returns 0 on success or a Winsock error code otherwise; TryGetAddrInfo casts this
            /// value to SocketError.
            /// </summary>
            internal static int GetAddrInfo(string nodename, string servicename, ref AddressInfo hints,
                out SafeFreeAddrInfo outAddrInfo)
            {
                return SafeNetHandlesXPOrLater.GetAddrInfoW(nodename, servicename, ref hints, out outAddrInfo);
                   
            }

            /// <summary>
            /// Runs once for a valid handle, from Close or from finalization. It frees the whole
            /// list and ends the Winsock use that the constructor started.
            /// </summary>
            protected override bool ReleaseHandle()
            {
                SafeNetHandlesXPOrLater.freeaddrinfo(handle);
                WSACleanup();
                return true;
            }
        }

        /// <summary>
        /// Mirrors the native ADDRINFOW layout field by field. Native code writes through this
        /// layout by pointer, so the field order and types must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        unsafe internal struct AddressInfo
        {
            internal AddressInfoHints ai_flags;
            internal AddressFamily ai_family;
            internal SocketType ai_socktype;
            internal ProtocolFamily ai_protocol;
            internal int ai_addrlen;
            internal sbyte* ai_canonname;     // string (A/W)

            internal byte* ai_addr;  // struct sockaddr*
            internal AddressInfo* ai_next;       // struct addrinfo*
        }


        /// <summary>
        /// The values mirror the Winsock AI_ flag constants; only AI_CANONNAME is passed here.
        /// </summary>
        [Flags]
        internal enum AddressInfoHints
        {
            AI_PASSIVE = 0x01,
            AI_CANONNAME = 0x02,
            AI_NUMERICHOST = 0x04,
            AI_FQDN = 0x00020000,
        };




        /// <summary>
        /// SuppressUnmanagedCodeSecurity removes the unmanaged-code permission stack walk on each
        /// call to these imports.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        internal static class SafeNetHandlesXPOrLater
        {
            [DllImport(WS2_32, CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            internal static extern int GetAddrInfoW(
                [In]string nodename,
                [In]string servicename,
                [In]ref AddressInfo hints,
                out SafeFreeAddrInfo handle);

            /// <summary>
            /// The reliability contract lets freeaddrinfo be called from ReleaseHandle inside a
            /// constrained execution region.
            /// </summary>
            [DllImport(WS2_32, ExactSpelling = true, SetLastError = true)]
            [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
            internal static extern void freeaddrinfo([In]IntPtr info);


        }
        #endregion
        
        #region WSAStartup
        /// <summary>
        /// Receives WSAStartup's output, which is discarded. Description and status are inline ANSI
        /// buffers of 257 and 129 characters, marshalled as strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        unsafe internal struct WSAData
        {
            internal short wVersion;
            internal short wHighVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
            internal string szDescription;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
            internal string szSystemStatus;
            internal short iMaxSockets;
            internal short iMaxUdpDg;
            internal IntPtr lpVendorInfo;
        }
        #endregion
        
    }
}
