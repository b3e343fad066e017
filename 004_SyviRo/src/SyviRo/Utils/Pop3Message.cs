/*
 * Holds the header fields, body and component list of one POP3 message, together with its inbox
 * position and a multipart flag. Its string properties never return null: each getter swaps a null
 * backing field for an empty string and keeps that value.
 */
namespace SyviRo.Utils;

[System.Serializable()]
public class Pop3Message
{
    #region Constructors
    public Pop3Message()
    {
    }

    #endregion end Constructors

    #region Fields

    /// <summary>
    /// Created once and exposed without a setter, so callers fill or clear this same collection in
    /// place.
    /// </summary>
    private readonly Pop3ComponentCollection _components = new Pop3ComponentCollection();

    private string? _body;
    private string? _contentType;
    private string? _from;
    private string? _subject;
    private string? _to;

    #endregion end Fields

    #region Properties

    public string Body
    {
        get
        {
            // Setting Body to null is allowed; the next get stores and returns an empty string.
            if (_body is null) { _body = string.Empty; }
            return _body;
        }
        set
        {
            _body = value;
        }
    }

    public Pop3ComponentCollection Components
    {
        get { return _components; }
    }

    public string ContentType
    {
        get
        {
            if (_contentType is null) { _contentType = string.Empty; }
            return _contentType;
        }
        set
        {
            _contentType = value;
        }
    }

    public string From
    {
        get
        {
            if (_from is null) { _from = string.Empty; }
            return _from;
        }
        set
        {
            _from = value;
        }
    }

    public bool IsMultipart { get; set; }

    /// <summary>
    /// Defaults to 0 until a caller sets it.
    /// </summary>
    public long InboxPosition { get; set; }

    public string Subject
    {
        get
        {
            if (_subject is null) { _subject = string.Empty; }
            return _subject;
        }
        set
        {
            _subject = value;
        }
    }

    public string To
    {
        get
        {
            if (_to is null) { _to = string.Empty; }
            return _to;
        }
        set
        {
            _to = value;
        }
    }

    #endregion end Properties
}
