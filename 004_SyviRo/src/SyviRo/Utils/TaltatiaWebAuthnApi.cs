/*
 * Wraps the native Windows WebAuthn API in webauthn.dll for two operations: registering a new
 * credential and getting an assertion from an existing one. Each public call copies managed byte
 * arrays and strings into unmanaged memory, fills mirror structs, calls the native function, and
 * copies the native result into managed arrays. It then frees that result with its matching native
 * free call and releases its own allocations in finally blocks. Credential ID lists go through
 * buildCredentialList and freeCredentialList as a pair that share the list of allocated pointers.
 * IsAvailable lets a caller probe for the DLL before the other calls, which throw when it is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SyviRo.Utils
{
	public static class TaltatiaWebAuthnApi
	{
		/// <summary>
		/// Returns true when webauthn.dll loads and reports an API version of at least 1. A missing
		/// DLL or export is caught and reported as false rather than thrown.
		/// </summary>
		public static bool IsAvailable()
		{
			try
			{
				return dllWebAuthNGetApiVersionNumber() >= webauthnCredentialParameterVersion;
			}
			catch (DllNotFoundException)
			{
				return false;
			}
			catch (EntryPointNotFoundException)
			{
				return false;
			}
		}

		/// <summary>
		/// Registers a new credential for the relying party and user, returning the attestation
		/// object and credential ID, or null when the user cancels. userId and clientDataJson must
		/// not be null. IDs in excludeCredentialIds become the exclude list, and a null or empty
		/// list sends none. Any other nonzero HRESULT throws ApplicationException carrying the
		/// native error name.
		/// </summary>
		public static TaltatiaWebAuthnMakeCredentialResult MakeCredential(
			IntPtr hwnd,
			string rpId,
			string rpName,
			byte[] userId,
			string userName,
			string userDisplayName,
			byte[] clientDataJson,
			int timeoutMs,
			IList<byte[]> excludeCredentialIds)
		{
			var rpInfo = new WEBAUTHN_RP_ENTITY_INFORMATION
			{
				dwVersion = webauthnRpEntityVersion,
				pwszId = rpId,
				pwszName = rpName,
				pwszIcon = null,
			};

			// The native structs hold raw pointers, so the byte arrays are copied into unmanaged
			// memory. These copies must live until the native call returns and are freed in the
			// outer finally.
			IntPtr userIdPtr = Marshal.AllocHGlobal(userId.Length);
			// Pointers start as zero so the finally block can tell which allocations happened
			// before an exception.
			IntPtr coseParamsPtr = IntPtr.Zero;
			IntPtr clientDataPtr = Marshal.AllocHGlobal(clientDataJson.Length);
			List<IntPtr> excludeIdPtrs = new List<IntPtr>();
			IntPtr excludeListPtr = IntPtr.Zero;
			int excludeCount = 0;

			try
			{
				Marshal.Copy(userId, 0, userIdPtr, userId.Length);
				Marshal.Copy(clientDataJson, 0, clientDataPtr, clientDataJson.Length);

				var userInfo = new WEBAUTHN_USER_ENTITY_INFORMATION
				{
					dwVersion = webauthnUserEntityVersion,
					cbId = (uint)userId.Length,
					pbId = userIdPtr,
					pwszName = userName,
					pwszIcon = null,
					pwszDisplayName = userDisplayName,
				};

				// Credential parameters: ES256 (-7) preferred, RS256 (-257) fallback.
				var coseAlgos = new[]
				{
					new WEBAUTHN_COSE_CREDENTIAL_PARAMETER
					{
						dwVersion = webauthnCredentialParameterVersion,
						pwszCredentialType = "public-key",
						lAlg = -7,          // COSE_ALGORITHM_ECDSA_P256_WITH_SHA256
					},
					new WEBAUTHN_COSE_CREDENTIAL_PARAMETER
					{
						dwVersion = webauthnCredentialParameterVersion,
						pwszCredentialType = "public-key",
						lAlg = -257,        // COSE_ALGORITHM_RSASSA_PKCS1_V1_5_WITH_SHA256
					},
				};

				int coseSize = Marshal.SizeOf(typeof(WEBAUTHN_COSE_CREDENTIAL_PARAMETER));
				coseParamsPtr = Marshal.AllocHGlobal(checked(coseSize * coseAlgos.Length));
				// Records how many parameter structs the finally block must destroy.
				excludeCount = coseAlgos.Length;
				for (int i = 0; i < coseAlgos.Length; i++)
				{
					// Each struct is written at offset i × coseSize. With sequential layout on
					// 64-bit, that size is 24 bytes: a 4-byte version, padding, an 8-byte string
					// pointer, a 4-byte algorithm and padding, so the second entry starts at byte
					// 24. StructureToPtr allocates a native copy of the type string, which
					// DestroyStructure releases later.
					Marshal.StructureToPtr(coseAlgos[i], IntPtr.Add(coseParamsPtr, checked(i * coseSize)), false);
				}

				var credParams = new WEBAUTHN_COSE_CREDENTIAL_PARAMETERS
				{
					cCredentialParameters = (uint)coseAlgos.Length,
					pCredentialParameters = coseParamsPtr,
				};

				var clientData = new WEBAUTHN_CLIENT_DATA
				{
					dwVersion = webauthnClientDataVersion,
					cbClientDataJSON = (uint)clientDataJson.Length,
					pbClientDataJSON = clientDataPtr,
					pwszHashAlgId = "SHA-256",
				};

				// Object initializers run in order, so a negative timeoutMs throws
				// OverflowException in the checked cast before buildCredentialList allocates
				// anything. The outer finally still frees the buffers already made.
				var makeCredentialOptions = new WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS
				{
					dwVersion = webauthnMakeCredentialOptionsVersion,
					dwTimeoutMilliseconds = checked((uint)timeoutMs),
					CredentialList = buildCredentialList(excludeCredentialIds, excludeIdPtrs, out excludeListPtr),
					Extensions = default,
					dwAuthenticatorAttachment = 0,
					bRequireResidentKey = 0,
					dwUserVerificationRequirement = userVerificationRequired,
					dwAttestationConveyancePreference = attestationConveyanceNone,
					dwFlags = 0,
				};

				IntPtr credentialAttestationPtr;
				// The structs are passed by ref, so native code receives pointers to them. Their
				// string fields are marshalled as UTF-16 for the duration of the call.
				int hr = dllWebAuthNAuthenticatorMakeCredential(
					hwnd,
					ref rpInfo,
					ref userInfo,
					ref credParams,
					ref clientData,
					ref makeCredentialOptions,
					out credentialAttestationPtr);

				// Cancellation is a normal outcome and returns null instead of throwing, so
				// callers must check for null.
				if (hr == hresultCancelled)
				{
					return null;
				}
				if (hr != 0)
				{
					throw new ApplicationException("WebAuthn MakeCredential: " + getErrorName(hr));
				}

				// The native attestation owns the buffers its pointers refer to. The bytes are
				// therefore copied into managed arrays before the free call in finally, and those
				// pointers must not be read after it.
				try
				{
					var attestation = (WEBAUTHN_CREDENTIAL_ATTESTATION)Marshal.PtrToStructure(
						credentialAttestationPtr, typeof(WEBAUTHN_CREDENTIAL_ATTESTATION));
					return new TaltatiaWebAuthnMakeCredentialResult
					{
						AttestationObject = copyBytes(attestation.pbAttestationObject, attestation.cbAttestationObject),
						CredentialId = copyBytes(attestation.pbCredentialId, attestation.cbCredentialId),
					};
				}
				finally
				{
					dllWebAuthNFreeCredentialAttestation(credentialAttestationPtr);
				}
			}
			finally
			{
				Marshal.FreeHGlobal(userIdPtr);
				Marshal.FreeHGlobal(clientDataPtr);
				if (coseParamsPtr != IntPtr.Zero)
				{
					// DestroyStructure frees the string that each StructureToPtr call allocated
					// for pwszCredentialType before the block itself is freed. Freeing only the
					// block would leave those strings allocated.
					int coseSize = Marshal.SizeOf(typeof(WEBAUTHN_COSE_CREDENTIAL_PARAMETER));
					for (int i = 0; i < excludeCount; i++)
					{
						Marshal.DestroyStructure(IntPtr.Add(coseParamsPtr, checked(i * coseSize)),
							typeof(WEBAUTHN_COSE_CREDENTIAL_PARAMETER));
					}
					Marshal.FreeHGlobal(coseParamsPtr);
				}
				// When no exclude list was built, both the pointer list and the list pointer are
				// empty, and nothing is released here.
				freeCredentialList(excludeIdPtrs, excludeListPtr);
			}
		}

		/// <summary>
		/// Asks an authenticator to sign the client data for rpId. Returns the authenticator data,
		/// signature and the credential ID used, or null on cancellation. A null or empty
		/// allowCredentialIds sends an empty allow list. It follows the same allocate, call, copy
		/// and free sequence as MakeCredential.
		/// </summary>
		public static TaltatiaWebAuthnAssertionResult GetAssertion(
			IntPtr hwnd,
			string rpId,
			byte[] clientDataJson,
			IList<byte[]> allowCredentialIds,
			int timeoutMs)
		{
			IntPtr clientDataPtr = Marshal.AllocHGlobal(clientDataJson.Length);
			List<IntPtr> allowIdPtrs = new List<IntPtr>();
			IntPtr allowListPtr = IntPtr.Zero;

			try
			{
				Marshal.Copy(clientDataJson, 0, clientDataPtr, clientDataJson.Length);

				var clientData = new WEBAUTHN_CLIENT_DATA
				{
					dwVersion = webauthnClientDataVersion,
					cbClientDataJSON = (uint)clientDataJson.Length,
					pbClientDataJSON = clientDataPtr,
					pwszHashAlgId = "SHA-256",
				};

				var getAssertionOptions = new WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS
				{
					dwVersion = webauthnGetAssertionOptionsVersion,
					dwTimeoutMilliseconds = checked((uint)timeoutMs),
					CredentialList = buildCredentialList(allowCredentialIds, allowIdPtrs, out allowListPtr),
					Extensions = default,
					dwAuthenticatorAttachment = 0,
					dwUserVerificationRequirement = userVerificationRequired,
					dwFlags = 0,
				};

				IntPtr assertionPtr;
				// The RP ID is passed as a separate UTF-16 string argument rather than inside a
				// struct.
				int hr = dllWebAuthNAuthenticatorGetAssertion(
					hwnd,
					rpId,
					ref clientData,
					ref getAssertionOptions,
					out assertionPtr);

				if (hr == hresultCancelled)
				{
					return null;
				}
				if (hr != 0)
				{
					throw new ApplicationException("WebAuthn GetAssertion: " + getErrorName(hr));
				}

				// As in MakeCredential, all bytes are copied before the native assertion is freed.
				// This includes the credential ID nested in the assertion's WEBAUTHN_CREDENTIAL.
				try
				{
					var assertion = (WEBAUTHN_ASSERTION)Marshal.PtrToStructure(
						assertionPtr, typeof(WEBAUTHN_ASSERTION));
					return new TaltatiaWebAuthnAssertionResult
					{
						AuthenticatorData = copyBytes(assertion.pbAuthenticatorData, assertion.cbAuthenticatorData),
						Signature = copyBytes(assertion.pbSignature, assertion.cbSignature),
						CredentialId = copyBytes(assertion.Credential.pbId, assertion.Credential.cbId),
					};
				}
				finally
				{
					dllWebAuthNFreeAssertion(assertionPtr);
				}
			}
			finally
			{
				Marshal.FreeHGlobal(clientDataPtr);
				freeCredentialList(allowIdPtrs, allowListPtr);
			}
		}

		// Caller owns freeing `allocatedIdPtrs` and `credentialListPtr` via freeCredentialList.
		private static WEBAUTHN_CREDENTIALS buildCredentialList(
			IList<byte[]> credentialIds,
			List<IntPtr> allocatedIdPtrs,
			out IntPtr credentialListPtr)
		{
			// Null and empty inputs both produce a zero-count list with a zero pointer and
			// allocate nothing, which freeCredentialList then skips.
			if (credentialIds == null || credentialIds.Count == 0)
			{
				credentialListPtr = IntPtr.Zero;
				return new WEBAUTHN_CREDENTIALS { cCredentials = 0, pCredentials = IntPtr.Zero };
			}

			int structSize = Marshal.SizeOf(typeof(WEBAUTHN_CREDENTIAL));
			// One contiguous native array holds all entries. For example, three IDs and a 24-byte
			// struct size give a 72-byte block with entries at offsets 0, 24 and 48.
			credentialListPtr = Marshal.AllocHGlobal(checked(structSize * credentialIds.Count));

			for (int i = 0; i < credentialIds.Count; i++)
			{
				byte[] idBytes = credentialIds[i];
				IntPtr idPtr = Marshal.AllocHGlobal(idBytes.Length);
				Marshal.Copy(idBytes, 0, idPtr, idBytes.Length);
				// Each ID buffer is recorded as soon as it is allocated, because
				// freeCredentialList relies on this list to find and release every ID buffer.
				allocatedIdPtrs.Add(idPtr);

				var credential = new WEBAUTHN_CREDENTIAL
				{
					dwVersion = webauthnCredentialParameterVersion,
					cbId = (uint)idBytes.Length,
					pbId = idPtr,
					pwszCredentialType = "public-key",
				};
				Marshal.StructureToPtr(
					credential,
					IntPtr.Add(credentialListPtr, checked(i * structSize)),
					false);
			}

			return new WEBAUTHN_CREDENTIALS
			{
				cCredentials = (uint)credentialIds.Count,
				pCredentials = credentialListPtr,
			};
		}

		/// <summary>
		/// Releases what buildCredentialList allocated. It first destroys one struct per recorded
		/// ID pointer to free their marshalled type strings, then frees each ID buffer, then the
		/// array block. The array is freed last because the destroy loop reads from it.
		/// </summary>
		private static void freeCredentialList(List<IntPtr> allocatedIdPtrs, IntPtr credentialListPtr)
		{
			if (credentialListPtr != IntPtr.Zero)
			{
				int structSize = Marshal.SizeOf(typeof(WEBAUTHN_CREDENTIAL));
				for (int i = 0; i < allocatedIdPtrs.Count; i++)
				{
					Marshal.DestroyStructure(
						IntPtr.Add(credentialListPtr, checked(i * structSize)),
						typeof(WEBAUTHN_CREDENTIAL));
				}
			}
			foreach (IntPtr ptr in allocatedIdPtrs)
			{
				Marshal.FreeHGlobal(ptr);
			}
			if (credentialListPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(credentialListPtr);
			}
		}

		/// <summary>
		/// Copies length bytes from native memory into a new managed array. A zero length returns
		/// an empty array without reading source, so a zero pointer with zero length is accepted.
		/// </summary>
		private static byte[] copyBytes(IntPtr source, uint length)
		{
			var buffer = new byte[(int)length];
			if (length != 0)
			{
				Marshal.Copy(source, buffer, 0, checked((int)length));
			}
			return buffer;
		}

		/// <summary>
		/// Formats an HRESULT for exception messages. For example, -2147467259 gives the native
		/// name followed by " (0x80004005)", since X8 prints negative values as 8-digit
		/// two's-complement hex. If the name lookup throws, only the hex form is returned.
		/// </summary>
		private static string getErrorName(int hresult)
		{
			try
			{
				IntPtr namePtr = dllWebAuthNGetErrorName(hresult);
				string name = Marshal.PtrToStringUni(namePtr);
				return name + " (0x" + hresult.ToString("X8") + ")";
			}
			catch (Exception)
			{
				return "0x" + hresult.ToString("X8");
			}
		}

		/// <summary>
		/// Each dwVersion tells the native side which layout of its struct to read, so these values
		/// must match the mirror structs declared below.
		/// </summary>
		private const uint webauthnCredentialParameterVersion = 1;
		private const uint webauthnClientDataVersion = 1;
		private const uint webauthnRpEntityVersion = 1;
		private const uint webauthnUserEntityVersion = 1;
		private const uint webauthnCredentialVersion = 1;
		private const uint webauthnMakeCredentialOptionsVersion = 1;
		private const uint webauthnGetAssertionOptionsVersion = 1;
		private const int userVerificationRequired = 1; // WEBAUTHN_USER_VERIFICATION_REQUIREMENT_REQUIRED
		private const int attestationConveyanceNone = 1; // WEBAUTHN_ATTESTATION_CONVEYANCE_PREFERENCE_NONE
		/// <summary>
		/// Checked before the general nonzero test, so cancellation maps to a null result instead
		/// of an exception.
		/// </summary>
		private const int hresultCancelled = unchecked((int)0x80090036); // NTE_USER_CANCELLED

		/// <summary>
		/// Called only by IsAvailable, whose catch blocks handle the exceptions raised for a
		/// missing DLL or entry point.
		/// </summary>
		[DllImport("webauthn.dll", EntryPoint = "WebAuthNGetApiVersionNumber")]
		private static extern uint dllWebAuthNGetApiVersionNumber();

		[DllImport("webauthn.dll", EntryPoint = "WebAuthNAuthenticatorMakeCredential", CharSet = CharSet.Unicode)]
		private static extern int dllWebAuthNAuthenticatorMakeCredential(
			IntPtr hWnd,
			ref WEBAUTHN_RP_ENTITY_INFORMATION pRpInformation,
			ref WEBAUTHN_USER_ENTITY_INFORMATION pUserInformation,
			ref WEBAUTHN_COSE_CREDENTIAL_PARAMETERS pPubKeyCredParams,
			ref WEBAUTHN_CLIENT_DATA pWebAuthNClientData,
			ref WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS pWebAuthNMakeCredentialOptions,
			out IntPtr ppWebAuthNCredentialAttestation);

		[DllImport("webauthn.dll", EntryPoint = "WebAuthNAuthenticatorGetAssertion", CharSet = CharSet.Unicode)]
		private static extern int dllWebAuthNAuthenticatorGetAssertion(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.LPWStr)] string pwszRpId,
			ref WEBAUTHN_CLIENT_DATA pWebAuthNClientData,
			ref WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS pWebAuthNGetAssertionOptions,
			out IntPtr ppWebAuthNAssertion);

		[DllImport("webauthn.dll", EntryPoint = "WebAuthNFreeCredentialAttestation")]
		private static extern void dllWebAuthNFreeCredentialAttestation(IntPtr pWebAuthNCredentialAttestation);

		[DllImport("webauthn.dll", EntryPoint = "WebAuthNFreeAssertion")]
		private static extern void dllWebAuthNFreeAssertion(IntPtr pWebAuthNAssertion);

		/// <summary>
		/// Returns a pointer to a UTF-16 name that getErrorName reads with PtrToStringUni; this
		/// code never frees it.
		/// </summary>
		[DllImport("webauthn.dll", EntryPoint = "WebAuthNGetErrorName")]
		private static extern IntPtr dllWebAuthNGetErrorName(int hr);

#pragma warning disable CS0169, CS0649
		// These mirror the native structs; not every field is written by us but all members must exist for marshalling.

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WEBAUTHN_RP_ENTITY_INFORMATION
		{
			public uint dwVersion;
			[MarshalAs(UnmanagedType.LPWStr)] public string pwszId;
			[MarshalAs(UnmanagedType.LPWStr)] public string pwszName;
			[MarshalAs(UnmanagedType.LPWStr)] public string pwszIcon;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WEBAUTHN_USER_ENTITY_INFORMATION
		{
			public uint dwVersion;
			public uint cbId;
			public IntPtr pbId;
			[MarshalAs(UnmanagedType.LPWStr)] public string pwszName;
			[MarshalAs(UnmanagedType.LPWStr)] public string pwszIcon;
			[MarshalAs(UnmanagedType.LPWStr)] public string pwszDisplayName;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WEBAUTHN_COSE_CREDENTIAL_PARAMETER
		{
			public uint dwVersion;
			[MarshalAs(UnmanagedType.LPWStr)] public string pwszCredentialType;
			public int lAlg;
		}

		/// <summary>
		/// Has no StructLayout attribute, but C# structs default to sequential layout, and its
		/// fields are blittable, so it marshals in declared order.
		/// </summary>
		private struct WEBAUTHN_COSE_CREDENTIAL_PARAMETERS
		{
			public uint cCredentialParameters;
			public IntPtr pCredentialParameters;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WEBAUTHN_CLIENT_DATA
		{
			public uint dwVersion;
			public uint cbClientDataJSON;
			public IntPtr pbClientDataJSON;
			[MarshalAs(UnmanagedType.LPWStr)] public string pwszHashAlgId;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WEBAUTHN_CREDENTIAL
		{
			public uint dwVersion;
			public uint cbId;
			public IntPtr pbId;
			[MarshalAs(UnmanagedType.LPWStr)] public string pwszCredentialType;
		}

		private struct WEBAUTHN_CREDENTIALS
		{
			public uint cCredentials;
			public IntPtr pCredentials;
		}

		private struct WEBAUTHN_EXTENSIONS
		{
			public uint cExtensions;
			public IntPtr pExtensions;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS
		{
			public uint dwVersion;
			public uint dwTimeoutMilliseconds;
			/// <summary>
			/// Nested structs are laid out inline, so CredentialList and Extensions take their full
			/// size within the options struct. Extensions is left zeroed.
			/// </summary>
			public WEBAUTHN_CREDENTIALS CredentialList;
			public WEBAUTHN_EXTENSIONS Extensions;
			public uint dwAuthenticatorAttachment;
			/// <summary>
			/// An int-sized boolean; 0 means a resident key is not required.
			/// </summary>
			public int bRequireResidentKey;
			public uint dwUserVerificationRequirement;
			public uint dwAttestationConveyancePreference;
			public uint dwFlags;
		}

		private struct WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS
		{
			public uint dwVersion;
			public uint dwTimeoutMilliseconds;
			public WEBAUTHN_CREDENTIALS CredentialList;
			public WEBAUTHN_EXTENSIONS Extensions;
			public uint dwAuthenticatorAttachment;
			public uint dwUserVerificationRequirement;
			public uint dwFlags;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WEBAUTHN_CREDENTIAL_ATTESTATION
		{
			public uint dwVersion;
			/// <summary>
			/// Only the attestation object and credential ID are read from this struct, but every
			/// preceding field must be declared so those two land at the native offsets.
			/// </summary>
			[MarshalAs(UnmanagedType.LPWStr)] public string pwszFormatType;
			public uint cbAuthenticatorData;
			public IntPtr pbAuthenticatorData;
			public uint cbAttestation;
			public IntPtr pbAttestation;
			public uint dwAttestationDecodeType;
			public IntPtr pvAttestationDecode;
			public uint cbAttestationObject;
			public IntPtr pbAttestationObject;
			public uint cbCredentialId;
			public IntPtr pbCredentialId;
		}

		private struct WEBAUTHN_ASSERTION
		{
			public uint dwVersion;
			public uint cbAuthenticatorData;
			public IntPtr pbAuthenticatorData;
			public uint cbSignature;
			public IntPtr pbSignature;
			/// <summary>
			/// Embedded by value so that cbUserId and pbUserId follow at the matching offsets.
			/// GetAssertion reads only its cbId and pbId.
			/// </summary>
			public WEBAUTHN_CREDENTIAL Credential;
			public uint cbUserId;
			public IntPtr pbUserId;
		}
#pragma warning restore CS0169, CS0649
	}
}
