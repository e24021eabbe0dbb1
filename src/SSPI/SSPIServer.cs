/*
 * Runs the server side of an SSPI handshake for one named security package. The constructor reads
 * the package's maximum token size, and AcquireCredentials obtains an inbound credential handle.
 * ProcessInboundPackage is then called with each client token; it returns the reply token and
 * updates State until State leaves AuthContinue. After AuthSuccess, Impersonate and RevertToSelf
 * act on the established context, and Dispose deletes the context and frees the credentials that
 * the two flags record as held.
 */
using System;
using System.Runtime.InteropServices;

namespace Belveza.Security.SSPI
{
    public class SSPIServer : IDisposable
    {
        private String m_packageName = null;
        private SSPIInterface.SECURITY_HANDLE m_context;
        private SSPIInterface.SECURITY_HANDLE m_credentials;
        private SSPIInterface.SecPkgInfo m_packageInfo;
        private SSPIAuthState m_state = SSPIAuthState.None;
        /// <summary>
        /// These flags record which native handles are live, so Dispose releases only those and a
        /// second Dispose does nothing.
        /// </summary>
        private Boolean m_hasContext = false;
        private Boolean m_hasCredentials = false;

        public SSPIAuthState State
        {
            get { return m_state; }
        }

        /// <exception cref="Exception"></exception>
        public SSPIServer(String packageName)
        {
            IntPtr packageInfo = IntPtr.Zero;

            Int32 result = SSPIInterface.QuerySecurityPackageInfo(packageName, out packageInfo);

            if (result != (Int32)SSPIError.SEC_E_OK)
                throw new Exception("Invalid package " + packageName);

            // Copies the package record out of native memory before freeing it, so m_packageInfo
            // stays usable after the native buffer is gone.
            m_packageInfo = (SSPIInterface.SecPkgInfo)Marshal.PtrToStructure(packageInfo, typeof(SSPIInterface.SecPkgInfo));
            SSPIInterface.FreeContextBuffer(packageInfo);
            m_packageName = packageName;
        }

        public void Dispose()
        {
            if (m_hasContext)
            {
                SSPIInterface.DeleteSecurityContext(ref m_context);
                m_hasContext = false;
            }
            if (m_hasCredentials)
            {
                SSPIInterface.FreeCredentialsHandle(ref m_credentials);
                m_hasCredentials = false;
            }
        }

        /// <exception cref="Exception"></exception>
        public void AcquireCredentials()
        {
            SSPIInterface.SECURITY_HANDLE credentials = new SSPIInterface.SECURITY_HANDLE();
            SSPIInterface.SECURITY_INTEGER timestamp = new SSPIInterface.SECURITY_INTEGER();

            // A null principal with SECPKG_CRED_INBOUND and no auth data asks for credentials of
            // the context the process runs under, for accepting clients; the expiry written to
            // timestamp is not kept.
            Int32 result = SSPIInterface.AcquireCredentialsHandle(null,
                                                                  m_packageName,
                                                                  SSPIInterface.SECPKG_CRED_INBOUND,
                                                                  IntPtr.Zero,
                                                                  IntPtr.Zero,
                                                                  0,
                                                                  IntPtr.Zero,
                                                                  ref credentials,
                                                                  ref timestamp);
            // The handle is stored before the status check, but m_hasCredentials is set only on
            // success, so Dispose frees it only when acquisition worked.
            m_credentials = credentials;

            if (result != (Int32)SSPIError.SEC_E_OK)
                throw new Exception("Error while acquiring credentials");
            m_hasCredentials = true;
        }

        /// <exception cref="Exception"></exception>
        public void Impersonate()
        {
            // Needs a context from an earlier ProcessInboundPackage. On success the calling thread
            // runs as the client until RevertToSelf.
            Int32 result = SSPIInterface.ImpersonateSecurityContext(ref m_context);

            if (result != (Int32)SSPIError.SEC_E_OK)
                throw new Exception("Error while impersonating context");
        }

        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="Exception"></exception>
        public Byte[] ProcessInboundPackage(Byte[] pInbound)
        {
            // Rejected before any memory is pinned.
            if (pInbound == null || pInbound.Length == 0)
                throw new ArgumentException("Invalid pinbound");

            // Each pin is tracked as nullable so the finally block frees only the handles that
            // were actually allocated, even if an Alloc or the native call throws part way
            // through.
            GCHandle? pinboundHandle = null;
            GCHandle? poutboundHandle = null;
            GCHandle? inputBufferHandle = null;
            GCHandle? outputBufferHandle = null;
            GCHandle? contextHandle = null;

            try
            {
                // Sized to the package's cbMaxToken so any reply token fits; it is trimmed to the
                // real length further down.
                Byte[] bOutBoundBuffer = new Byte[m_packageInfo.cbMaxToken];
                pinboundHandle = GCHandle.Alloc(pInbound, GCHandleType.Pinned);
                poutboundHandle = GCHandle.Alloc(bOutBoundBuffer, GCHandleType.Pinned);

                SSPIInterface.SecBuffer inputBuffer = new SSPIInterface.SecBuffer();
                SSPIInterface.SecBuffer outputBuffer = new SSPIInterface.SecBuffer();

                inputBuffer.BufferType = SSPIInterface.SECBUFFER_TOKEN;
                inputBuffer.cbBuffer = pInbound.Length;
                inputBuffer.pvBuffer = pinboundHandle.Value.AddrOfPinnedObject();

                outputBuffer.BufferType = SSPIInterface.SECBUFFER_TOKEN;
                outputBuffer.cbBuffer = bOutBoundBuffer.Length;
                outputBuffer.pvBuffer = poutboundHandle.Value.AddrOfPinnedObject();

                // GCHandle.Alloc boxes a copy of each SecBuffer, so the native call sees and
                // updates the pinned boxed copies, not these locals.
                inputBufferHandle = GCHandle.Alloc(inputBuffer, GCHandleType.Pinned);
                outputBufferHandle = GCHandle.Alloc(outputBuffer, GCHandleType.Pinned);

                SSPIInterface.SecBufferDesc inputBufferDesc = new SSPIInterface.SecBufferDesc();
                SSPIInterface.SecBufferDesc outputBufferDesc = new SSPIInterface.SecBufferDesc();

                inputBufferDesc.cBuffers = 1;
                inputBufferDesc.ulVersion = SSPIInterface.SECBUFFER_VERSION;
                inputBufferDesc.pBuffer = inputBufferHandle.Value.AddrOfPinnedObject();

                outputBufferDesc.cBuffers = 1;
                outputBufferDesc.ulVersion = SSPIInterface.SECBUFFER_VERSION;
                outputBufferDesc.pBuffer = outputBufferHandle.Value.AddrOfPinnedObject();

                Int32 result;
                UInt32 contextAttribute;
                SSPIInterface.SECURITY_INTEGER clifetime;
                SSPIInterface.SECURITY_HANDLE cContext;

                // Zero on the first round tells AcceptSecurityContext to create a new context.
                // Later rounds pass the address of a pinned boxed copy of the stored handle to
                // continue it.
                IntPtr pContext = IntPtr.Zero;

                if (m_hasContext)
                {
                    contextHandle = GCHandle.Alloc(m_context, GCHandleType.Pinned);
                    pContext = contextHandle.Value.AddrOfPinnedObject();
                }

                // The requested flags combine to 0x1 | 0x10 | 0x4 | 0x8 = 0x1D: delegation,
                // confidentiality, replay detection and sequence detection.
                result = SSPIInterface.AcceptSecurityContext(ref m_credentials,
                                                             pContext,
                                                             ref inputBufferDesc,
                                                             SSPIInterface.ASC_REQ_DELEGATE | SSPIInterface.ASC_REQ_CONFIDENTIALITY | SSPIInterface.ASC_REQ_REPLAY_DETECT | SSPIInterface.ASC_REQ_SEQUENCE_DETECT,
                                                             SSPIInterface.SECURITY_NATIVE_DREP,
                                                             out cContext,
                                                             out outputBufferDesc,
                                                             out contextAttribute,
                                                             out clifetime);
                // The returned handle replaces m_context on every call, before the status is
                // examined.
                m_context = cContext;
                // Reads back the boxed output SecBuffer, because the native side wrote the
                // produced token length into that pinned copy and not into the local outputBuffer.
                outputBuffer = (SSPIInterface.SecBuffer)outputBufferHandle.Value.Target;

                // Maps the status onto State. Logon denied gives AuthFailed without throwing, OK
                // and COMPLETE_NEEDED count as success, and the two continue codes ask for another
                // client token. Any other code sets AuthError and throws.
                switch (result)
                {
                    case SSPIInterface.SEC_E_LOGON_DENIED:
                        m_state = SSPIAuthState.AuthFailed;
                        break;
                    case SSPIInterface.SEC_E_OK:
                    case SSPIInterface.SEC_I_COMPLETE_NEEDED:
                        m_state = SSPIAuthState.AuthSuccess;
                        break;
                    case SSPIInterface.SEC_I_CONTINUE_NEEDED:
                    case SSPIInterface.SEC_I_COMPLETE_AND_CONTINUE:
                        m_state = SSPIAuthState.AuthContinue;
                        break;
                    default:
                        m_state = SSPIAuthState.AuthError;
                        throw new Exception("Authentication failed");
                }

                // Example: with cbMaxToken 100 and a 40-byte reply, cbBuffer comes back as 40 and
                // only those 40 bytes are returned. If cbBuffer comes back as 0, an empty array is
                // returned.
                if (outputBuffer.cbBuffer != bOutBoundBuffer.Length)
                {
                    Byte[] validOutBoundBuffer = new Byte[outputBuffer.cbBuffer];

                    Array.Copy(bOutBoundBuffer, validOutBoundBuffer, outputBuffer.cbBuffer);
                    bOutBoundBuffer = validOutBoundBuffer;
                }

                // Set after every handled status, AuthFailed included, so the next call continues
                // the stored context instead of starting a new one.
                m_hasContext = true;

                return bOutBoundBuffer;
            }
            finally
            {
                if (pinboundHandle.HasValue)
                    pinboundHandle.Value.Free();

                if (poutboundHandle.HasValue)
                    poutboundHandle.Value.Free();

                if (inputBufferHandle.HasValue)
                    inputBufferHandle.Value.Free();

                if (outputBufferHandle.HasValue)
                    outputBufferHandle.Value.Free();

                if (contextHandle.HasValue)
                    contextHandle.Value.Free();
            }
        }

        /// <exception cref="Exception"></exception>
        public void RevertToSelf()
        {
            // Ends the impersonation started by Impersonate and returns the thread to the
            // process's own identity; a failing status throws.
            Int32 result = SSPIInterface.RevertSecurityContext(ref m_context);

            if (result != (Int32)SSPIError.SEC_E_OK)
                throw new Exception("Error while reverting context");
        }
    }
}
