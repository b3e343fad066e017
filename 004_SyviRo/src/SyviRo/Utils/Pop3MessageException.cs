/*
 * Exception whose ToString hands back only a privately stored text rather than type, message and
 * stack trace.
 */
namespace SyviRo.Utils;

public class Pop3MessageException : Exception
{
    #region Constructors

    public Pop3MessageException()
        : base()
    {
        this.m_exceptionString = null;
    }

    public Pop3MessageException(string exceptionString)
        : base()
    {
        this.m_exceptionString = exceptionString;
    }

    public Pop3MessageException(string exceptionString, Exception ex)
        : base(exceptionString, ex)
    {
    }

    #endregion end Constructors

    #region Fields

    /// <summary>
    /// Filled only by the one-string constructor, which leaves Message at its default; null
    /// otherwise, so ToString returns null.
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
