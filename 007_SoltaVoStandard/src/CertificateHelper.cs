/*
 * Lists and fetches certificates from the personal ("My") store of a given store location.
 * GetAvailableCertificates returns summaries of usable certificates keyed by thumbprint, and
 * GetCertificateById takes such a thumbprint back and returns the matching certificate object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace SoltaVo.Standard
{
    public class CertificateHelper
    {
        /// <summary>
        /// Qry certificates
        /// </summary>
        /// <param name="storeLocation"></param>
        /// <returns></returns>
        public static List<CertificateInfo> GetAvailableCertificates(StoreLocation storeLocation)
        {
            List<CertificateInfo> certificates = new List<CertificateInfo>();

            using (X509Store store = new X509Store(StoreName.My, storeLocation))
            {
                store.Open(OpenFlags.ReadOnly);

                foreach (X509Certificate2 cert in store.Certificates)
                {
                    // Entries without a private key are left out, and so are entries whose
                    // NotAfter is not later than the current local time.
                    if (cert.HasPrivateKey && cert.NotAfter > DateTime.Now)
                    {
                        // Id holds the thumbprint that GetCertificateById expects, and Storage
                        // holds the StoreLocation name, for example "CurrentUser".
                        certificates.Add(new CertificateInfo()
                        {
                            Id = cert.Thumbprint,
                            Name = cert.Subject,
                            NotAfter = cert.NotAfter,
                            Storage = storeLocation.ToString()
                        });
                    }
                }
            }

            return certificates;
        }
        /// <summary>
        /// Get Certificate by Id
        /// </summary>
        /// <param name="storeLocation"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static X509Certificate2 GetCertificateById(StoreLocation storeLocation, string id)
        {
            using (X509Store store = new X509Store(StoreName.My, storeLocation))
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false, so the search does not filter by chain validity or expiry,
                // which means expired certificates can be returned here. With no match the result
                // is null.
                return store.Certificates.Find(X509FindType.FindByThumbprint, id, false).Cast<X509Certificate2>().FirstOrDefault();
            }
        }
    }
}
