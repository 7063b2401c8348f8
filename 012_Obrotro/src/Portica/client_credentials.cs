/*
 * Holds one session's logon credential in one of three forms. The forms are an encrypted password
 * in unmanaged memory, an AAD logon ticket byte array, or a credential of another type whose
 * secret also lives in the encrypted buffer. SetAndEncryptPassword copies a caller's UTF-16
 * password into a new buffer, null-terminates it, encrypts it in place, and only then swaps it in
 * for the old one. GetClearTextPassword copies that buffer into a caller's UnmanagedBuffer and
 * decrypts it there, so the stored copy stays encrypted. Disposal zeroes and frees whatever
 * _passData points to, including a pointer handed in through the PICADDAPI_CREDENTIALS
 * constructor.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Advapi32 = Obrotro.Utils.Advapi32.Advapi32;
using FunctionTrace = Obrotro.Utils.Diagnostics.FunctionTrace;
using FunctionTraceLevel = Obrotro.Utils.Diagnostics.FunctionTraceLevel;
using ICA = Obrotro.Portica.ICA;
using Memory = Obrotro.Utils.Kernel32.Memory;
using SafeDispose = Obrotro.Utils.Kernel32.SafeDispose;
using UnmanagedBuffer = Obrotro.Utils.Kernel32.UnmanagedBuffer;

namespace Obrotro.Portica
{
    //--------------------------------------------------------------------------
    internal class
    ClientCredentials : SafeDispose
    {
        /// <summary>
        /// Block size used for padding: a non-password credential buffer is rounded up to a
        /// multiple of 16 bytes, and IsPassValid checks that multiple.
        /// </summary>
        private const int       RTL_ENCRYPT_MEMORY_SIZE                     = 16;
        public const string     DefaultCredentialsType                      = "Password";
        public const string     AADCredentialsType                          = "AADLogonTicket";

        /// <summary>
        /// Unmanaged buffer with the encrypted secret. IntPtr.Zero means none is stored.
        /// ScrubPassword zeroes and frees it.
        /// </summary>
        private IntPtr          _passData;
        /// <summary>
        /// Byte length of _passData. It is 528 for the password type and a nonzero multiple of 16
        /// for other types.
        /// </summary>
        private UInt32          _passSize;
        private string          _userName                                   = string.Empty;
        private string          _domainName                                 = string.Empty;
        private string          _credentialsType                            = DefaultCredentialsType;
        private string          _ohioTicket                                 = string.Empty;
        private string          _ohioTicketType                             = string.Empty;
        /// <summary>
        /// Starts empty, so an AAD-type instance is not Valid until a non-empty ticket is assigned.
        /// </summary>
        private byte[]          _aADLogonTicket                             = new byte[0];

        //----------------------------------------------------------------------
        public ClientCredentials ()
        {
        }

        //----------------------------------------------------------------------
        public ClientCredentials (ICA.PICADDAPI_CREDENTIALS creds)
        {
            _domainName          = creds.Domain;
            _userName            = creds.UserName;
            // The pointer is taken as is, not copied, so this instance will zero and free that
            // memory when it is replaced or disposed.
            _passData            = creds.PasswordData;
            _passSize            = creds.PasswordSize;
            // The type is forced to Password whatever the creds hold, so IsPassValid will require
            // PasswordSize to be exactly 528.
            _credentialsType     = DefaultCredentialsType;
            _ohioTicket          = creds.Ticket;
            _ohioTicketType      = creds.TicketType;
        }

        //----------------------------------------------------------------------
        public ClientCredentials (byte[] aADLogonTicket)
        {
            _aADLogonTicket      = aADLogonTicket;
            // User, domain and password stay empty or zero. Only the ticket carries the
            // credential.
            _credentialsType     = AADCredentialsType;
        }

        //----------------------------------------------------------------------
        public string
        UserName
        {
            get
            {
                return _userName;
            }

            set
            {
                _userName = value;
            }
        }

        //----------------------------------------------------------------------
        public string
        DomainName
        {
            get
            {
                return _domainName;
            }

            set
            {
                _domainName = value;
            }
        }

        //----------------------------------------------------------------------
        public string
        CredentialsType
        {
            get
            {
                return _credentialsType;
            }

            set
            {
                _credentialsType = value;
            }
        }

        //----------------------------------------------------------------------
        public bool
        IsDefaultCredentialsType
        {
            get
            {
                // The comparison ignores case, so "password" also counts as the default type.
                return _credentialsType.Equals(DefaultCredentialsType, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        //----------------------------------------------------------------------
        public bool
        IsAADCredentialsType
        {
            get
            {
                return _credentialsType.Equals(AADCredentialsType, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        //----------------------------------------------------------------------
        public bool
        IsOtherCredentialsType
        {
            get
            {
                // An empty string lands here, while IsPasswordCredentialType treats empty or
                // whitespace as the password type. The two checks disagree for that value.
                return !IsDefaultCredentialsType && !IsAADCredentialsType;
            }
        }

        //----------------------------------------------------------------------
        public bool
        Valid ()
        {
            // Only the AAD type checks the ticket. The password type and every other type fall
            // through to IsPassValid.
            if (IsDefaultCredentialsType)
            {
                return IsPassValid();
            }

            if (IsAADCredentialsType)
            {
                return _aADLogonTicket != null && _aADLogonTicket.Length > 0;
            }

            return IsPassValid();
        }

        //----------------------------------------------------------------------
        public IntPtr
        PassData
        {
            get
            {
                return _passData;
            }
        }

        //----------------------------------------------------------------------
        public UInt32
        PassSize
        {
            get
            {
                return _passSize;
            }
        }

        //----------------------------------------------------------------------
        public string
        Ticket
        {
            get
            {
                return _ohioTicket;
            }

            set
            {
                _ohioTicket = value;
            }
        }

        //----------------------------------------------------------------------
        public string
        TicketType
        {
            get
            {
                return _ohioTicketType;
            }

            set
            {
                _ohioTicketType = value;
            }
        }

        //----------------------------------------------------------------------
        public byte[]
        AADLogonTicket
        {
            get
            {
                return _aADLogonTicket;
            }

            set
            {
                _aADLogonTicket = value;
            }
        }

        //----------------------------------------------------------------------
        public bool
        IsAADLogonTicketValid ()
        {
            return _aADLogonTicket != null && _aADLogonTicket.Length > 0;
        }

        //----------------------------------------------------------------------
        public bool
        IsPassValid ()
        {
            // For the password type the size must be exactly 528. For other types, for example, 48
            // passes and 40 fails, because 40 % 16 = 8. A whitespace-only type counts as the
            // password type here.
            bool passSizeValid =
                IsPasswordCredentialType() ? _passSize == 528 : _passSize > 0 && (_passSize % RTL_ENCRYPT_MEMORY_SIZE == 0);
            return (_passData != IntPtr.Zero) && passSizeValid;
        }

        //----------------------------------------------------------------------
        public bool 
        IsPasswordCredentialType ()
        {
            return IsPasswordCredentialType(CredentialsType);
        }

        //----------------------------------------------------------------------
        private static bool
        IsPasswordCredentialType (string credentialType)
        {
            // A null, empty or whitespace type is treated as the password type.
            return string.IsNullOrWhiteSpace(credentialType) || DefaultCredentialsType.Equals(credentialType, StringComparison.InvariantCultureIgnoreCase);
        }

        //----------------------------------------------------------------------
        public unsafe bool
        SetAndEncryptPassword (IntPtr decryptedPasswordPtr, Int32 decryptedPasswordLength, string credentialType)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool isPasswordCredentialType = IsPasswordCredentialType(credentialType);
            ft.Log("CredentialType='{0}' isPasswordCredentialType={1}", credentialType, isPasswordCredentialType);

            // A zero pointer or zero length is rejected before any allocation, so the stored
            // password stays unchanged.
            if ((decryptedPasswordPtr == IntPtr.Zero) || (0 == decryptedPasswordLength))
            {
                ft.Log(FunctionTraceLevel.INFO1, "No password specified.");
                return false;
            }

            // The length is a count of UTF-16 characters. The 256 limit applies only to the
            // password type.
            if (isPasswordCredentialType && decryptedPasswordLength > 256)
            {
                ft.Log(FunctionTraceLevel.INFO1, "Specified password is too long.");
                return false;
            }

            // Need to encrypt the credentials

            Int32 cryptBufferSize;

            if (isPasswordCredentialType)
            {
                // The fixed size holds 256 characters (512 bytes) plus a 2-byte terminator, 514
                // bytes, within 528.
                cryptBufferSize = 528;
            }
            else
            {
                // Adds one character for the null terminator written below.
                int passwordChars = decryptedPasswordLength + 1;

                int bytesNeeded = passwordChars * 2;

                // Rounds up to the block size. Example: 20 characters become 21, which is 42
                // bytes, and (42 + 15) / 16 * 16 = 48.
                cryptBufferSize = ((bytesNeeded + RTL_ENCRYPT_MEMORY_SIZE - 1) / RTL_ENCRYPT_MEMORY_SIZE) * RTL_ENCRYPT_MEMORY_SIZE;
            }

            IntPtr passDataPtr = IntPtr.Zero;

            try
            {
                // If this throws OutOfMemoryException, the catch below returns false with
                // passDataPtr still zero, so finally frees nothing.
                passDataPtr = Marshal.AllocHGlobal(cryptBufferSize);

                // Copies length * 2 bytes because the source is UTF-16.
                Memory.CopyMemory(passDataPtr, decryptedPasswordPtr, (UInt32)(decryptedPasswordLength * 2));

                // Make sure there is a null terminator at the end of the password.

                IntPtr nullPtr = new IntPtr((char*)passDataPtr.ToPointer() + decryptedPasswordLength);
                // The terminator goes at character index decryptedPasswordLength, which is byte
                // offset length * 2 and stays inside the buffer sized above.
                Marshal.Copy(new char[] { '\0' }, 0, nullPtr, 1);

                // The whole rounded buffer is encrypted, padding included. A nonzero status means
                // failure, and finally then zeroes and frees the new buffer.
                UInt32 status = Advapi32.EncryptMemory(passDataPtr, (UInt32)cryptBufferSize, 1);

                if (0 != status)
                {
                    ft.Log(FunctionTraceLevel.INFO1, "Advapi32.EncryptMemory failed with status: {0}", status);
                    return false;
                }

                // The old secret is scrubbed only after encryption succeeds, so any failure leaves
                // the previous password in place.
                ScrubPassword();

                _passData = passDataPtr;
                _passSize = (UInt32)cryptBufferSize;
                // Clearing the local hands ownership to the fields and stops finally from freeing
                // the buffer now stored in _passData.
                passDataPtr = IntPtr.Zero;

                return true;
            }
            catch (OutOfMemoryException)
            {
                ft.Log(FunctionTraceLevel.INFO1, "Not enough memory.");
                return false;
            }
            finally
            {
                // This is reached only on early exits, after a failed encryption or an exception,
                // when the new buffer was not stored.
                if (IntPtr.Zero != passDataPtr)
                {
                    Memory.SecureZeroMem(passDataPtr, (UInt32)cryptBufferSize);
                    Marshal.FreeHGlobal(passDataPtr);
                }
                ft.Exit();
            }
        }

        //----------------------------------------------------------------------
        public bool
        GetClearTextPassword (UnmanagedBuffer clearTextPassword)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // This and the other exceptions below are caught at the end of the method and
                // turned into a false return with a trace entry.
                if (null == clearTextPassword)
                {
                    throw new ArgumentNullException("clearTextPassword == null");
                }

                // The caller's buffer must hold at least 528 bytes, the password buffer size, and
                // no less than the stored size.
                if (clearTextPassword.Size < 528)
                {
                    throw new ArgumentException("clearTextPassword.Size < ICA.ICA_CONST.PASSWORD_ENCRYPTED_SIZE");
                }

                // Ensures the stored pointer is non-zero and its size fits the credential type
                // before copying.
                if (!IsPassValid())
                {
                    throw new InvalidOperationException("!IsPassValid()");
                }

                // This matters for non-password types. A 300-character secret becomes 602 bytes,
                // padded to 608, so a 528-byte buffer is too small.
                if (clearTextPassword.Size < _passSize)
                {
                    throw new ArgumentException("clearTextPassword.Size < PassSize");
                }

                clearTextPassword.SecureZeroMem = true;

                UInt32 status;

                // Decryption happens in the caller's memory, not in _passData, so the stored copy
                // stays encrypted for later calls.
                Memory.CopyMemory(clearTextPassword.Address, _passData, _passSize);

                // Decrypts exactly the stored size, _passSize bytes.
                status = Advapi32.DecryptMemory(clearTextPassword.Address, _passSize, 1);

                if (0 != status)
                {
                    // On failure the caller's buffer may still hold the encrypted bytes copied
                    // above.
                    ft.Log(FunctionTraceLevel.INFO1, "Advapi32.DecryptMemory failed with status: {0}", status);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                ft.Except(e);
                return false;
            }
            finally
            {
                ft.Exit();
            }
        }

        //----------------------------------------------------------------------
        protected override void
        SafeDisposeObj (bool disposing)
        {
            // Scrubs regardless of the disposing flag, because the buffer is unmanaged memory and
            // not a managed object.
            ScrubPassword();
        }

        //----------------------------------------------------------------------
        private void
        ScrubPassword ()
        {
            // protect the password which was stored when the session was
            // created
            if ((_passData != IntPtr.Zero) && _passSize > 0)
            {
                // The bytes are zeroed before the memory is freed. The fields are then reset so a
                // second call does nothing and IsPassValid reports false.
                Memory.SecureZeroMem(_passData, _passSize);
                Marshal.FreeHGlobal(_passData);
                _passData = IntPtr.Zero;
                _passSize = 0;
            }
        }
    }
    //--------------------------------------------------------------------------
}
