/*
 * Two field-only containers of raw byte arrays; nothing here fills, copies or validates them.
 */
namespace SyviRo.Utils;

public sealed class TaltatiaWebAuthnMakeCredentialResult
{
    public byte[] AttestationObject;
    public byte[] CredentialId;
}

public sealed class TaltatiaWebAuthnAssertionResult
{
    public byte[] AuthenticatorData;
    public byte[] Signature;
    public byte[] CredentialId;
}
