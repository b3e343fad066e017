using System;

namespace SoltaVo.Standard
{
    /// <summary>
    /// Certificate listed by CertificateHelper.GetAvailableCertificates
    /// </summary>
    public class CertificateInfo
    {
        /// <summary>
        /// Thumbprint
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Subject
        /// </summary>
        public string Name { get; set; }

        public DateTime NotAfter { get; set; }

        /// <summary>
        /// StoreLocation name (LocalMachine / CurrentUser)
        /// </summary>
        public string Storage { get; set; }
    }
}
