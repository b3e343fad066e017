/*
 * Holds one named property value and converts it to and from seven caret-separated fields: id,
 * name, static flag, text, decimal, date and preferred type. The string constructor reads what
 * GetStringData writes, except detail, which is not carried in that form.
 */
using System.Globalization;
using System.Text;

namespace SyviRo.Utils;

[Serializable]
public class TaltatiaAppDomainInfoItem
{
    private TaltatiaAppDomainInfoItem()
    {
    }

    /// <summary>
    /// Passes the decimal through the Round extension with 0 before storing it; the other values
    /// are kept as given.
    /// </summary>
    public TaltatiaAppDomainInfoItem(string propertyId, string propertyName, bool isStaticValue, string stringValue, decimal? decimalValue, DateTime? dateValue, TaltatiaAppDomainInfoItemType preferedType, string detail = null)
        : this()
    {
        PropertyId = propertyId;
        PropertyName = propertyName;
        IsStaticValue = isStaticValue;
        StringValue = stringValue;
        if (decimalValue.HasValue) decimalValue = decimalValue.Value.Round(0);
        DecimalValue = decimalValue;
        DateValue = dateValue;
        PreferedType = preferedType;

        this.detail = detail;
    }

    public TaltatiaAppDomainInfoItem(string data)
        : this()
    {
        // Needs at least seven caret-separated fields or indexing throws; empty fields map back to
        // null, and an empty name to the id.
        string[] v = data.Split('^');
        PropertyId = v[0];
        if (string.IsNullOrEmpty(v[1])) PropertyName = PropertyId; else PropertyName = v[1];
        IsStaticValue = v[2] == "S";
        if (string.IsNullOrEmpty(v[3])) StringValue = null; else StringValue = v[3];
        if (string.IsNullOrEmpty(v[4])) DecimalValue = null; else DecimalValue = decimal.Parse(v[4], CultureInfo.InvariantCulture);
        if (string.IsNullOrEmpty(v[5])) DateValue = null; else DateValue = DateTime.Parse(v[5], CultureInfo.InvariantCulture);
        // A digit 0 is appended before parsing, so a stored "3" becomes the enum value 30.
        PreferedType = (TaltatiaAppDomainInfoItemType)int.Parse(v[6] + "0");
    }

    public string GetStringData()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(PropertyId);
        sb.Append('^');
        // The name is left empty when it equals the id, matching how the parsing constructor
        // restores it.
        if (!PropertyId.EqualsOrdinal(PropertyName)) sb.Append(PropertyName);
        sb.Append('^');
        if (IsStaticValue) sb.Append('S');
        sb.Append('^');
        // Carets in the text become underscores so the field count stays at seven.
        if (!string.IsNullOrEmpty(StringValue)) sb.Append(StringValue.Replace('^', '_'));
        sb.Append('^');
        if (DecimalValue.HasValue) sb.Append(DecimalValue.Value.ToStringInvariant());
        sb.Append('^');
        if (DateValue.HasValue) sb.Append(DateValue.Value.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        sb.Append('^');
        sb.Append(((int)PreferedType).ToString().PBLeft(1));
        return sb.ToString();
    }

    public string PropertyId;
    public string PropertyName;
    public bool IsStaticValue;
    public string StringValue;
    public decimal? DecimalValue;
    public DateTime? DateValue;
    public TaltatiaAppDomainInfoItemType PreferedType;

    public string detail;
}
