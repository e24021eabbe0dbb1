/*
 * Declares the SSPI status codes, request flags and native structures, and binds the secur32.dll
 * functions that SSPIServer calls to acquire server credentials, accept client tokens, impersonate
 * the client and release native handles. Each import returns its status as an Int32, which the
 * caller compares against these constants; the imports do not throw on failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Belveza.Security.SSPI
{
    public class SSPIInterface
    {
        /// <summary>
        /// Success and the SEC_I continuation codes are zero or positive, while the SEC_E failures
        /// shown are negative when read as Int32, so they are stored as signed literals.
        /// </summary>
        public const Int32 SEC_E_OK = 0;
        public const Int32 SECPKG_CRED_INBOUND = 1;
        public const Int32 SECBUFFER_VERSION = 0;
        public const Int32 SEC_I_CONTINUE_NEEDED = 0x00090312;
        public const Int32 SECBUFFER_TOKEN = 2;
        public const Int32 SEC_E_LOGON_DENIED = -2146893044;
        public const Int32 SEC_I_COMPLETE_NEEDED = 0x00090313;
        public const Int32 SEC_I_COMPLETE_AND_CONTINUE = 0x00090314;
        public const Int32 ASC_REQ_REPLAY_DETECT = 0x00000004;
        public const Int32 ASC_REQ_CONFIDENTIALITY = 0x00000010;
        public const Int32 ASC_REQ_DELEGATE = 0x00000001;
        public const Int32 SECURITY_NATIVE_DREP = 0x00000010;
        public const Int32 ASC_REQ_SEQUENCE_DETECT = 0x00000008;
        public const Int32 SEC_E_INVALID_TOKEN = -2146893048;

        public struct SECURITY_INTEGER
        {
            public UInt32 LowPart;
            public Int32 HighPart;
            /// <summary>
            /// The argument is ignored; the constructor only zeroes both halves, the same as
            /// default initialisation.
            /// </summary>
            public SECURITY_INTEGER(Int32 dummy)
            {
                LowPart = 0;
                HighPart = 0;
            }
        };

        /// <summary>
        /// Opaque pair of pointer-sized words filled in by the native calls; a default value holds
        /// zeros and has meaning only after a successful acquire or accept.
        /// </summary>
        public struct SECURITY_HANDLE
        {
            public IntPtr dwLower;
            public IntPtr dwUpper;
        };

        /// <summary>
        /// Describes one native buffer. cbBuffer is its byte length on input, and for an output
        /// token buffer the package rewrites it to the number of bytes it actually produced.
        /// </summary>
        public struct SecBuffer
        {
            public Int32 cbBuffer;
            public Int32 BufferType;
            public IntPtr pvBuffer;
        };

        /// <summary>
        /// pBuffer must point at cBuffers SecBuffer structures that stay at a fixed address during
        /// the call, which is why callers pin them.
        /// </summary>
        public struct SecBufferDesc
        {
            public Int32 ulVersion;
            public Int32 cBuffers;
            public IntPtr pBuffer;
        };

        /// <summary>
        /// cbMaxToken is the largest token the package emits, and SSPIServer uses it to size its
        /// output buffer.
        /// </summary>
        public struct SecPkgInfo
        {
            public UInt32 fCapabilities;
            public UInt16 wVersion;
            public UInt16 wRPCID;
            public UInt32 cbMaxToken;
            public String Name;
            public String Comment;
        };

        [DllImport("secur32.dll", SetLastError = true)]
        public static extern Int32 DeleteSecurityContext(ref SSPIInterface.SECURITY_HANDLE phContext);

        [DllImport("secur32.dll", SetLastError = true)]
        public static extern Int32 ImpersonateSecurityContext(ref SSPIInterface.SECURITY_HANDLE phContext);

        [DllImport("secur32.dll", SetLastError = true)]
        public static extern Int32 RevertSecurityContext(ref SSPIInterface.SECURITY_HANDLE phContext);

        [DllImport("secur32.dll", SetLastError = true)]
        public static extern Int32 AcquireCredentialsHandle(String pszPrincipal,
                                                            String pszPackage,
                                                            Int32 fCredentialUse,
                                                            IntPtr PAuthenticationID,
                                                            IntPtr pAuthData,
                                                            Int32 pGetKeyFn,
                                                            IntPtr pvGetKeyArgument,
                                                            ref SSPIInterface.SECURITY_HANDLE phCredential,
                                                            ref SSPIInterface.SECURITY_INTEGER ptsExpiry);

        [DllImport("secur32.dll", SetLastError = true)]
        public static extern Int32 FreeCredentialsHandle(ref SSPIInterface.SECURITY_HANDLE phCredential);

        [DllImport("secur32.dll", SetLastError = true)]
        public static extern Int32 FreeContextBuffer(IntPtr pvContextBuffer);

        /// <summary>
        /// The package record is allocated natively and must be released with FreeContextBuffer
        /// after it has been copied out.
        /// </summary>
        [DllImport("secur32.dll", SetLastError = true)]
        public static extern Int32 QuerySecurityPackageInfo(String pszPackageName, out IntPtr ppPackageInfo);

        [DllImport("secur32.dll", SetLastError = true)]
        public static extern Int32 CompleteAuthToken(IntPtr phContext, IntPtr pToken);

        /// <summary>
        /// phContext is a raw pointer so the first call can pass IntPtr.Zero to start a new
        /// context, and later calls can pass the address of the existing handle.
        /// </summary>
        [DllImport("secur32.dll", SetLastError = true)]
        public static extern Int32 AcceptSecurityContext(ref SSPIInterface.SECURITY_HANDLE phCredential,
                                                         IntPtr phContext,
                                                         ref SSPIInterface.SecBufferDesc pInput,
                                                         UInt32 fContextReq,
                                                         UInt32 TargetDataRep,
                                                         out SSPIInterface.SECURITY_HANDLE phNewContext,
                                                         out SSPIInterface.SecBufferDesc pOutput,
                                                         out UInt32 pfContextAttr,
                                                         out SSPIInterface.SECURITY_INTEGER ptsTimeStamp);
    }
}
