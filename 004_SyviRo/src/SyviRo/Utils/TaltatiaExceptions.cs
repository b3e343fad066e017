namespace SyviRo.Utils
{
    /// <summary>
    /// Error type for attachment handling. As with most types here, the parameterless constructor
    /// is protected, so code outside a derived type must give a message.
    /// </summary>
    [Serializable]
    public class TaltatiaAttachmentException : Exception
    {
        protected TaltatiaAttachmentException() : base()
        {
        }

        /// <summary> Konstruktor wyjątku </summary>
        public TaltatiaAttachmentException(string message) : base(message)
        {
        }

        /// <summary> Konstruktor wyjątku </summary>
        public TaltatiaAttachmentException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Wyjątek do wykorzystywania w przypadku błędów związanych z bezpieczeństwem certyfikatów
    /// </summary>
    [Serializable]
    public class TaltatiaCertificateException : Exception
    {
        /// <summary>
        /// Protected, so only subclasses can create one without a message.
        /// </summary>
        protected TaltatiaCertificateException() : base()
        {
        }

        /// <summary> Konstruktor wyjątku </summary>
        public TaltatiaCertificateException(string message) : base(message)
        {
        }

        /// <summary> Konstruktor wyjątku </summary>
        public TaltatiaCertificateException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Error type for directive handling. It follows the same constructor rules as the attachment
    /// exception.
    /// </summary>
    [Serializable]
    public class TaltatiaDirectiveException : Exception
    {
        protected TaltatiaDirectiveException() : base()
        {
        }

        /// <summary> Konstruktor wyjątku </summary>
        public TaltatiaDirectiveException(string message) : base(message)
        {
        }

        /// <summary> Konstruktor wyjątku </summary>
        public TaltatiaDirectiveException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Wyjątek dla dokumentacji
    /// </summary>
    [Serializable]
    public class TaltatiaDocumentationException : Exception
    {
        /// <summary>
        /// Protected, so a message is required unless the caller is a subclass.
        /// </summary>
        protected TaltatiaDocumentationException() : base()
        {
        }

        /// <summary> Konstruktor wyjątku </summary>
        public TaltatiaDocumentationException(string message) : base(message)
        {
        }

        /// <summary> Konstruktor wyjątku </summary>
        public TaltatiaDocumentationException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Wyjątek dla API zewnętrznego
    /// </summary>
    [Serializable]
    public class TaltatiaExternalApiException : Exception
    {
        /// <summary>
        /// Protected, so a message is required unless the caller is a subclass.
        /// </summary>
        protected TaltatiaExternalApiException() : base()
        {
        }

        /// <summary> Konstruktor wyjątku </summary>
        public TaltatiaExternalApiException(string message) : base(message)
        {
        }

        /// <summary> Konstruktor wyjątku </summary>
        public TaltatiaExternalApiException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>Wyjątek związany z zewnętrznym komponentem (biblioteką', typu .dll, .so' lub .dylib').</summary>
    [Serializable]
    public class TaltatiaExternalComponentException : Exception
    {

        /// <summary> Konstruktor wyjątku </summary>
        public TaltatiaExternalComponentException() : base() {}

        /// <summary> Konstruktor wyjątku </summary>
        public TaltatiaExternalComponentException(string message) : base(message) {}

        /// <summary> Konstruktor wyjątku </summary>
        public TaltatiaExternalComponentException(string message, Exception innerException) : base(message, innerException) {}
    }
}
