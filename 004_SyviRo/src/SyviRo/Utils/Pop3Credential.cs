/*
 * Marked obsolete, it holds a user name, a password and a server name as settable nullable
 * strings, plus a fixed pair of command words.
 */
namespace SyviRo.Utils;

[System.Obsolete]
public class Pop3Credential
{
    #region Constructors

    public Pop3Credential(string user, string pass, string server)
        : base()
    {
        this.m_user = user;
        this.m_pass = pass;
        this.m_server = server;
    }

    /// <summary>
    /// Leaves all three values null until they are set through the properties.
    /// </summary>
    public Pop3Credential()
    {
        this.m_user = null;
        this.m_pass = null;
        this.m_server = null;
    }

    #endregion end Constructors

    #region Fields

    /// <summary>
    /// The same array is returned on each SendStrings get; readonly fixes only the reference, so
    /// element changes are seen by every caller.
    /// </summary>
    private readonly string[] m_sendStrings = { "user", "pass" };
    private string? m_user;
    private string? m_pass;
    private string? m_server;

    #endregion end Fields

    #region Properties

    public string[] SendStrings
    {
        get { return m_sendStrings; }
    }

    public string? User
    {
        get { return m_user; }
        set { m_user = value; }
    }

    public string? Pass
    {
        get { return m_pass; }
        set { m_pass = value; }
    }

    public string? Server
    {
        get { return m_server; }
        set { m_server = value; }
    }

    #endregion end Properties
}
