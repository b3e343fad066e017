namespace SyviRo.Utils;

/// <summary>
/// Enum with an extension to store additional data for different usages of the enum.
/// </summary>
/// <typeparam name="TEnum">The type of the data located in the enum.</typeparam>
/// <typeparam name="TExtKey">The type of the extension key (data).</typeparam>
public class ExtendableEnum<TEnum, TExtKey> where TEnum : struct
{
    /// <summary>
    /// Enum value.
    /// </summary>
    private readonly TEnum data;

    /// <summary>
    /// A default value here, such as null or 0, is treated everywhere in this class as "no
    /// extension".
    /// </summary>
    private readonly TExtKey extData;

    /// <summary>
    /// Value `Data`, which was assigned to the Enum as part of the `ExtendableEnum`.
    /// </summary>
    public TEnum Data => this.data;

    /// <summary>
    /// Readonly extended data attached to the Enum data and being part of this `ExtendableEnum`.
    /// </summary>
    public TExtKey ExtData => this.extData;

    /// <summary>
    /// Creates an implicit conversion between the `ExtendableEnum` and the enum ((`TEnum`) value whose its constructed from.
    /// </summary>
    public static implicit operator TEnum(ExtendableEnum<TEnum, TExtKey> a) => a.Data;

    /// <summary>
    /// Creates an implicit conversion between the enum value (`TEnum`) and `ExtendableEnum` (with default Extension value).
    /// </summary>
        public static implicit operator ExtendableEnum<TEnum, TExtKey>(TEnum a) => new(a);

    /// <summary>
    /// Creates a new <see cref="ExtendableEnum{TEnum,TExtKey}"/> using `TEnum` data only (extended data value is set as the default data value -
    /// `null` for class types or `0` for other value types).
    /// </summary>
    public ExtendableEnum(TEnum data)
    {
        this.data = data;
        extData = default;
    }

    /// <summary>
    /// Creates a new <see cref="ExtendableEnum{TEnum,TExtKey}"/> based on the specified 'data' and 'extendingData'.
    /// </summary>
    public ExtendableEnum(TEnum data, TExtKey extData)
    {
        this.data = data;
        this.extData = extData;
    }

    /// <summary>
    /// Returns a string containing the string version of the enumerated 'data'.
    /// </summary>
    public override string ToString() => Equals(extData, default(TExtKey)) ? data.ToString() : data + "_" + extData;

    /// <summary>
    /// Returns a value indicating whether two instances of `ExtendableEnum` are equal.
    /// </summary>
    /// <param name="obj">An object to compare with this object.</param>
    public override bool Equals(object obj)
    {
        bool p;
        TEnum objEnum;
        // A bare TEnum counts as equal only when this instance carries no extension.
        if (obj is TEnum enumValue)
        {
            p = true;
            objEnum = enumValue;
        }
        else
        {
            p = false;
            objEnum = default;
        }
        if (p) {
            return Equals(data, objEnum) && Equals(extData, default(TExtKey));
        }
        var xtaEnum = obj as ExtendableEnum<TEnum, TExtKey>;
        // Equality with another instance requires both the enum value and the extension to match.
        return xtaEnum != null && Equals(data, xtaEnum.data) && Equals(extData, xtaEnum.extData);
    }

    /// <summary>Returns a hash code of the enum value.</summary>
    public override int GetHashCode()
         => Equals(extData, default(TExtKey)) ? data.GetHashCode() : data.GetHashCode() + extData.GetHashCode();
}
