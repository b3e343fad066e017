/*
 * Loads every certificate from the Windows personal ("MY") system store into an in-memory
 * collection and then hands them out by position. Init opens the store through the native
 * CryptoAPI calls declared here, walks it one certificate at a time, wraps each handle in an
 * X509Certificate2 and closes the store. Init must run before the indexer returns anything. Each
 * call clears and refills the collection, and the indexer reads only that shared state.
 */
using System;
using System.Linq;

using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace SoltaVo.Standard
{
    public class LocalCertificates
    {
        /// <summary>
        /// Filled only by Init, in the order the store enumerates, so an index from the indexer
        /// matches that order until the next Init.
        /// </summary>
        private X509Certificate2Collection m_certs;

        [DllImport("CRYPT32", EntryPoint = "CertOpenStore", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CertOpenStore(int storeProvider, int encodingType,
           int hcryptProv, int flags, string pvPara);
        /// <summary>
        /// Each call takes the context returned by the previous call (IntPtr.Zero to start) and
        /// returns the next one, or IntPtr.Zero when the store has no more certificates.
        /// </summary>
        [DllImport("CRYPT32", EntryPoint = "CertEnumCertificatesInStore", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CertEnumCertificatesInStore(IntPtr storeProvider, IntPtr prevCertContext);
        [DllImport("CRYPT32", EntryPoint = "CertCloseStore", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CertCloseStore(IntPtr storeProvider, int flags);

        public LocalCertificates()
        {
            this.m_certs = new X509Certificate2Collection();
        }

        /// <summary>
        /// Pairs a subject string with an index. Nothing here fills it, so callers must supply an
        /// index that matches the indexer's position.
        /// </summary>
        public class CertificateDescription
        {
            public String Subject
            {
                get;
                set;
            }
            public Int32 CertificateIndex
            {
                get;
                set;
            }
            public CertificateDescription(String subject, Int32 certificateIndex)
            {
                this.Subject = subject;
                this.CertificateIndex = certificateIndex;
            }
        }

        /// <summary>
        /// Flag values passed to CertOpenStore: the system-store provider, plus a location flag
        /// that is ORed with the read-only flag for the machine store.
        /// </summary>
        private static int CERT_STORE_PROV_SYSTEM = 10;
        private static int CERT_SYSTEM_STORE_CURRENT_USER = 0x10000;
        private static int CERT_SYSTEM_STORE_LOCAL_MACHINE = 0x20000;
        private static int CERT_STORE_READONLY_FLAG = 0x8000;


        /// <summary>
        /// Defaults to the current user's store.
        /// </summary>
        public int Init()
        {
            return Init(StoreLocation.CurrentUser);
        }

        public int Init(StoreLocation certStorage)
        {
            // Clearing first keeps repeated calls from stacking copies of the same certificates.
            this.m_certs.Clear();
            try
            {
                IntPtr storeHandle;
                if (certStorage == StoreLocation.LocalMachine)
                {
                    // The machine store is opened read-only. The user store below is opened
                    // without that flag.
                    storeHandle = CertOpenStore(CERT_STORE_PROV_SYSTEM, 0, 0, (CERT_SYSTEM_STORE_LOCAL_MACHINE | CERT_STORE_READONLY_FLAG), "MY");
                }
                else
                {
                    storeHandle = CertOpenStore(CERT_STORE_PROV_SYSTEM, 0, 0, CERT_SYSTEM_STORE_CURRENT_USER, "MY");
                }

                IntPtr certificate = CertEnumCertificatesInStore(storeHandle, IntPtr.Zero); // This must be null for the first findCont run.                                                
                Int32 i = 0;
                while (certificate != IntPtr.Zero)
                {
                    // Inserting at i++ appends, so positions run 0..n-1 in enumeration order.
                    this.m_certs.Insert(i++, new X509Certificate2(certificate));

                    certificate = CertEnumCertificatesInStore(storeHandle, certificate);
                }
                CertCloseStore(storeHandle, 0);
            }
            catch (Exception)
            {
            }
            // Any exception is swallowed, so the count covers only the certificates loaded before
            // the failure, and is 0 if the store could not be enumerated.
            return this.m_certs.Count;
        }

        public X509Certificate2 this[Int32 index]
        {
            get
            {
                // Out-of-range indexes, including any index before Init, return null rather than
                // throwing.
                if ((index < 0) || (index >= this.m_certs.Count))
                {
                    return null;
                }
                return this.m_certs[index];
            }
        }
    }
}
