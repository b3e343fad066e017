/*
 * Exception whose ToString returns only a privately stored text instead of type, message and stack
 * trace.
 */
namespace SyviRo.Utils;

public class Pop3SendException : Exception
{
    #region Constructors

    public Pop3SendException()
        : base()
    {
        this.m_exceptionString = null;
    }

    public Pop3SendException(string exceptionString)
        : base()
    {
        this.m_exceptionString = exceptionString;
    }

    public Pop3SendException(string exceptionString, Exception ex)
        : base(exceptionString, ex)
    {
    }

    #endregion end Constructors

    #region Fields

    /// <summary>
    /// Filled only by the one-string constructor, which leaves Message at its default; otherwise
    /// null, so ToString gives null.
    /// </summary>
    private readonly string? m_exceptionString;

    #endregion end Fields

    #region Methods

    public override string? ToString()
    {
        return m_exceptionString;
    }

    #endregion end Methods
}
