/*
 * Extracts the private or public key of an X.509 certificate as an AsymmetricAlgorithm chosen by
 * the public-key algorithm OID, and verifies a signature with whichever key type it is given. A
 * key from GetAlgorithm or GetPublicAlgorithm can be passed straight to VerifyDataExt.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SyviRo.Utils
{
  public static class CertificateExtensions
  {
    /// <summary>
    /// Only a certificate with a private key and an RSA, DSA or EC public-key OID yields an
    /// algorithm; every other case returns null. With disablePersistKeyInCsp set and a CSP-backed
    /// RSA or DSA key, PersistKeyInCsp is turned off so the key is not kept in the provider's
    /// container.
    /// </summary>
    public static AsymmetricAlgorithm GetAlgorithm(this X509Certificate2 certificate, bool reimportCsp = false, bool disablePersistKeyInCsp = false)
    {
      if (certificate == null)
        return null;

      if (certificate.HasPrivateKey)
      {
        string oidvalue = certificate.PublicKey.Oid.Value;
        // The three OIDs checked are rsaEncryption, id-dsa and id-ecPublicKey, in that order.
        if (oidvalue == "1.2.840.113549.1.1.1")
        {
          RSA rsa = certificate.GetRSAPrivateKey() as RSA;
          RSACryptoServiceProvider rsaCSP = rsa as RSACryptoServiceProvider;
          if (disablePersistKeyInCsp && rsaCSP != null)
            rsaCSP.PersistKeyInCsp = false;
          return rsa;
        }
        if (oidvalue == "1.2.840.10040.4.1")
        {
          DSA dsa = certificate.GetDSAPrivateKey() as DSA;
          DSACryptoServiceProvider dsaCSP = dsa as DSACryptoServiceProvider;
          if (disablePersistKeyInCsp && dsaCSP != null)
            dsaCSP.PersistKeyInCsp = false;
          return dsa;
        }
        if (oidvalue == "1.2.840.10045.2.1")
        {
          ECDsa dsa = certificate.GetECDsaPrivateKey();
          return dsa;
        }
      }

      return null;
    }

    public static AsymmetricAlgorithm GetPublicAlgorithm(this X509Certificate2 certificate)
    {
      // A null certificate or public key, or an OID outside the three listed, yields null.
      if (certificate?.PublicKey == null)
        return null;

      switch (certificate.PublicKey.Oid.Value)
      {
        case "1.2.840.113549.1.1.1":
          return certificate.GetRSAPublicKey();

        case "1.2.840.10040.4.1":
          return certificate.GetDSAPublicKey();

        case "1.2.840.10045.2.1":
          return certificate.GetECDsaPublicKey();

        default:
          return null;
      }
    }

    /// <summary>
    /// halg is used as a hash algorithm name such as "SHA256", and RSA signatures are checked with
    /// PKCS#1 v1.5 padding. A null algorithm, or any type not tested below, reaches the
    /// NotSupportedException.
    /// </summary>
    public static bool VerifyDataExt(this AsymmetricAlgorithm asymmetricAlgorithm, byte[] buffer, string halg, byte[] signature)
    {
      var rsa = asymmetricAlgorithm as RSA;
      if (rsa != null)
      {
        return rsa.VerifyData(buffer, signature, new HashAlgorithmName(halg), RSASignaturePadding.Pkcs1);
      }

      var dsa = asymmetricAlgorithm as DSA;
      if (dsa != null)
      {
        return dsa.VerifyData(buffer, signature, new HashAlgorithmName(halg));
      }

      var ecdsa = asymmetricAlgorithm as ECDsa;
      if (ecdsa != null)
      {
        return ecdsa.VerifyData(buffer, signature, new HashAlgorithmName(halg));
      }

      var rsaCsp = asymmetricAlgorithm as RSACryptoServiceProvider;
      if (rsaCsp != null)
      {
        return rsaCsp.VerifyData(buffer, halg, signature);
      }

      var dsaCsp = asymmetricAlgorithm as DSACryptoServiceProvider;
      if (dsaCsp != null)
      {
        return dsaCsp.VerifyData(buffer, signature, new HashAlgorithmName(halg));
      }

      throw new NotSupportedException("Unsupported asymmetric algorithm for verification.");
    }
  }
}
