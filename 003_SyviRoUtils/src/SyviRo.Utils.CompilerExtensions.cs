/*
 * Declares shared enums, delegates and interfaces that have no implementation, so the only logic
 * lies in their numeric values. Several settings come as a pair: a plain enum numbered from 0 and
 * an Orm enum numbered in tens, so a value must be mapped by name or by arithmetic rather than
 * cast straight across. Some enums give a second name to a value, which makes the two names
 * interchangeable in code. The keyed-collection interfaces split reading from writing, which lets
 * their type parameters be covariant or contravariant.
 */
namespace SyviRo.Utils
{
    public enum CaseCompareEnum
    {
        CaseSensitive = 0,
        IgnoreCaseAscii = 1,
        IgnoreCase1250 = 2,
        IgnoreCaseInvariant = 3,
    }
    /// <summary>
    /// Works like System.Comparison but across two types that may differ; both parameters are
    /// contravariant, so a comparison written for base types also fits derived ones.
    /// </summary>
    public delegate int Comparison<in T1, in T2>(T1 x, T2 y);
    public enum DateTimeDictionarySortType
    {
        Ascending = 0,
        Descending = 1,
    }
    public enum DateTimeDictionaryType
    {
        DateTimeDictionaryDays = 0,
        DateTimeDictionaryTree = 1,
        DateTimeDictionarySorted = 2,
        DateTimeDictionaryDict = 3,
    }
    /// <summary>
    /// Covers only scalar kinds plus Unknown; no member stands for an array or an object.
    /// </summary>
    public enum DetectedJsonType
    {
        Unknown = 0,
        String = 1,
        Integer = 2,
        Decimal = 3,
        Boolean = 4,
        Null = 5,
    }
    /// <summary>
    /// Values rise in steps of ten in the order listed, so ordered comparisons such as mode &gt;=
    /// Admin follow this list, and an uninitialised field reads as None (0).
    /// </summary>
    public enum DeveloperModeEnum
    {
        None = 0,
        User = 10,
        UserAdvanced = 20,
        Admin = 30,
        AdminDb = 40,
        DeveloperFirm = 50,
        DeveloperImplement = 60,
        DeveloperStandard = 70,
    }
    public interface IComparer<in T1, in T2>
    {
        int Compare(T1 x, T2 y);
    }
    public interface IDateTimeDictionaryItem
    {
        System.DateTime StartDateTime { get; }
        System.DateTime EndDateTime { get; }
    }
    /// <summary>
    /// Add and Remove take only the item, while ContainsKey and GetValue take a DateTime; the
    /// constraint guarantees that every item exposes a start and an end that an implementation can
    /// key on.
    /// </summary>
    public interface IDateTimeDictionary<TValue> : System.Collections.Generic.IEnumerable<TValue>, System.Collections.IEnumerable where TValue : IDateTimeDictionaryItem
    {
        int Count { get; }
        bool Add(TValue _value);
        bool Remove(TValue _value);
        bool ContainsKey(System.DateTime _value);
        void CopyTo(TValue[] array, int fromIndex);
        TValue GetValue(System.DateTime _value);
        System.Collections.Generic.List<TValue> GetItemsFromTo(System.DateTime from, System.DateTime to);
        System.Collections.Generic.IEnumerable<TValue?> GetInterval(System.DateTime from, System.DateTime to);
        void Clear();
    }
    public interface IDeepClone<out T>
    {
        T MyDeepClone();
    }
    /// <summary>
    /// Each entry is addressed by a pair of keys, and both keys are contravariant because they only
    /// appear as inputs.
    /// </summary>
    public interface IDictionary<in TKey1, in TKey2, TValue>
    {
        TValue this[TKey1 key1, TKey2 key2] { get; set; }
        bool ContainsKey(TKey1 key1, TKey2 key2);
        void Add(TKey1 key1, TKey2 key2, TValue value);
        bool Remove(TKey1 key1, TKey2 key2);
        bool TryGetValue(TKey1 key1, TKey2 key2, out TValue value);
    }
    /// <summary>
    /// The same contract with three keys; TryGetValue returns a bool and an out value, so a caller
    /// can test for and fetch an entry in one call.
    /// </summary>
    public interface IDictionary<in TKey1, in TKey2, in TKey3, TValue>
    {
        TValue this[TKey1 key1, TKey2 key2, TKey3 key3] { get; set; }        
        bool ContainsKey(TKey1 key1, TKey2 key2, TKey3 key3);
        void Add(TKey1 key1, TKey2 key2, TKey3 key3, TValue value);
        bool Remove(TKey1 key1, TKey2 key2, TKey3 key3);
        bool TryGetValue(TKey1 key1, TKey2 key2, TKey3 key3, out TValue value);
    }
    /// <summary>
    /// Keys only go in and items only come out, which is what allows TKeyIn to be contravariant and
    /// TItemOut covariant.
    /// </summary>
    public interface IGenericKeyedCollectionRead<in TKeyIn, out TItemOut>
    {
        int Count { get; }
        System.Collections.Generic.IEnumerator<TItemOut> GetEnumerator();
        TItemOut this[TKeyIn key] { get; }
        System.Collections.Generic.IEqualityComparer<TKeyIn> Comparer { get; }
        bool Contains(TKeyIn key);
        bool ContainsKey(TKeyIn key);
        TItemOut GetValueByIndex(int index);
        TItemOut GetValueByKey(TKeyIn key);
        /// <summary>
        /// Returns the item directly with no success flag, unlike the out-parameter TryGetValue
        /// that IGenericKeyedCollection adds.
        /// </summary>
        TItemOut TryGetValue(TKeyIn key);
    }
    /// <summary>
    /// The constraints TKeyIn : TKeyOut and TItemIn : TItemOut let an implementation hand a
    /// received key or item back through the output type, which GetKey and the item indexer need.
    /// </summary>
    public interface IGenericKeyedCollectionRead<in TKeyIn, out TKeyOut, in TItemIn, out TItemOut> : IGenericKeyedCollectionRead<TKeyIn, TItemOut> where TKeyIn : TKeyOut where TItemIn : TItemOut
    {
        bool Contains(TItemIn item);
        void CopyTo(TItemIn[] array, int index);
        int IndexOf(TItemIn item);
        TItemOut this[TItemIn item] { get; }
        bool ContainsItem(TItemIn item);
        TKeyOut GetKey(TItemIn item);
    }
    public interface IGenericKeyedCollectionVariant<in TKeyIn, out TKeyOut, in TItemIn, out TItemOut> : IGenericKeyedCollectionRead<TKeyIn, TKeyOut, TItemIn, TItemOut>, IGenericKeyedCollectionRead<TKeyIn, TItemOut>, IGenericKeyedCollectionWrite<TKeyIn, TItemIn> where TKeyIn : TKeyOut where TItemIn : TItemOut
    {
        /// <summary>
        /// Func is contravariant in its argument and covariant in its result, so inside a parameter
        /// both variances flip; that is why an out item type and an in key type are legal here.
        /// </summary>
        void SetGetKeyMethod(System.Func<TItemOut, TKeyIn> getKeyMethod);
    }
    /// <summary>
    /// Items and keys only appear as inputs, so both parameters are contravariant, and the index
    /// setter has no getter for the same reason.
    /// </summary>
    public interface IGenericKeyedCollectionWrite<in TKeyIn, in TItemIn>
    {
        TItemIn this[int index] { set; }
        void Add(TItemIn item);
        void Clear();
        bool Remove(TItemIn item);
        void RemoveAt(int index);
        void Insert(int index, TItemIn item);
        bool Remove(TKeyIn key);
        void AddRange(System.Collections.Generic.IEnumerable<TItemIn> items);
    }
    /// <summary>
    /// Collapses the variant interfaces into one invariant key type and one item type, and adds
    /// dictionary conversions and an out-parameter TryGetValue that overloads the single-argument
    /// one from the read side.
    /// </summary>
    public interface IGenericKeyedCollection<TKey, TItem> : IGenericKeyedCollectionVariant<TKey, TKey, TItem, TItem>, IGenericKeyedCollectionRead<TKey, TKey, TItem, TItem>, IGenericKeyedCollectionRead<TKey, TItem>, IGenericKeyedCollectionWrite<TKey, TItem>
    {
        GenericKeyedCollectionKeys<TKey, TItem> Keys { get; }
        System.Collections.Generic.IDictionary<TKey, TItem> GetIDictionary();
        System.Collections.Generic.Dictionary<TKey, TItem> ToDictionary();
        bool TryGetValue(TKey key, out TItem item);
    }
    public interface IGrouping<out TKey1, out TKey2, out TElement> : System.Collections.Generic.IEnumerable<TElement>, System.Collections.IEnumerable
    {
        TKey1 Key1 { get; }
        TKey2 Key2 { get; }
    }
    public interface ITaltatiaObjectPool
    {
        int MinCount { get; }
        int MaxCount { get; }
        int Count { get; }
        void EnqueueNew();
    }
    /// <summary>
    /// Works as a two-level lookup: one key yields a System.Linq.ILookup keyed by the second key,
    /// and both keys together yield the matching elements.
    /// </summary>
    public interface ILookup<TKey1, TKey2, TElement> : System.Collections.Generic.IEnumerable<IGrouping<TKey1, TKey2, TElement>>, System.Collections.IEnumerable
    {
        System.Linq.ILookup<TKey2, TElement> this[TKey1 key1] { get; }
        bool Contains(TKey1 key);
        System.Collections.Generic.IEnumerable<TElement> this[TKey1 key1, TKey2 key2] { get; }
        bool Contains(TKey1 key1, TKey2 key2);
    }
    public interface IOrmDataField
    {
        OrmDataFieldTypeEnum FieldType { get; }
        object? DataObject { get; set; }
        string DataSql { get; }
        string DataSqlString { get; }
        bool IsNull { get; }
    }
    public interface IPBArray
    {
        int Count { get; }
    }
    /// <summary>
    /// CopyTranslationObject can return null, so callers must check the copy before using it.
    /// </summary>
    public interface ITranslateString
    {
        string Translate(string vcem);
        ITranslateString? CopyTranslationObject();
    }
    /// <summary>
    /// Xml is 0 here but 20 in TaltatiaCacheTypeOrmEnum, and Stream has no counterpart there
    /// (Binary stands in its place), so values cannot be cast between the two.
    /// </summary>
    public enum TaltatiaCacheTypeEnum
    {
        Xml = 0,
        Stream = 1,
    }
    public enum TaltatiaCacheTypeOrmEnum
    {
        Binary = 10,
        Xml = 20,
    }
    /// <summary>
    /// Values 0 to 7 follow the CBOR major-type numbering, which occupies the top three bits of an
    /// item's initial byte; for example, 0x63 shifted right by five gives 3, TextString.
    /// </summary>
    public enum TaltatiaCborMajorType
    {
        UnsignedInteger = 0,
        NegativeInteger = 1,
        ByteString = 2,
        TextString = 3,
        Array = 4,
        Map = 5,
        Tag = 6,
        Simple = 7,
    }
    /// <summary>
    /// False and True alias None and Production, so a bool-style value read into this enum lands on
    /// None or Production.
    /// </summary>
    public enum TaltatiaCheckPwned
    {
        None = 0,
        Production = 1,
        All = 2,
        False = 0,
        True = 1,
    }
    /// <summary>
    /// Each value is the plain TaltatiaCheckPwned value plus one, times ten: All, 2, becomes 30.
    /// TaltatiaLogLogins and TaltatiaLoginOnBehalf pair with their Orm enums by the same rule.
    /// </summary>
    public enum TaltatiaCheckPwnedOrmEnum
    {
        None = 10,
        Production = 20,
        All = 30,
    }
    public enum TaltatiaDateTimeMode
    {
        DateTime = 0,
        Date = 1,
        Time = 2,
    }
    public enum TaltatiaDeleteType
    {
        None = 0,
        Delete = 1,
        Backspace = 2,
    }
    public enum TaltatiaDirectiveFirstNumber
    {
        One = 10,
        Empty = 20,
        EmptyOrOne = 30,
        EmptyAndOne = 40,
        EmptyOnlyPosition = 50,
        OneAndPosition = 60,
    }
    /// <summary>
    /// Number is Decimal under the name the mask code uses; Date and Text are the date-only and
    /// plain-text kinds.
    /// </summary>
    public enum TaltatiaDynamicType
    {
        String = 0,
        Decimal = 1,
        Number = 1,
        Integer = 2,
        DateTime = 3,
        None = 4,
        Logical = 5,
        /// <summary>
        /// Date is 6 here but 5 in TaltatiaMaskType, and Text is 7 here but 6 there; only values 0
        /// to 4 line up, so an integer cast between the two enums shifts these members.
        /// </summary>
        Date = 6,
        Text = 7,
    }
    public enum TaltatiaIftEnabledEnum
    {
        False = 0,
        True = 1,
        Offline = 2,
        NoKSWxxx = 3,
    }
    /// <summary>
    /// The order differs from TaltatiaIftEnabledEnum: False is 0 there but 30 here, and True is 1
    /// there but 10 here, so no arithmetic rule converts between the two.
    /// </summary>
    public enum TaltatiaIftEnabledOrmEnum
    {
        True = 10,
        Offline = 20,
        False = 30,
        NoKSWxxx = 40,
    }
    public enum TaltatiaLogLogins
    {
        Dba = 0,
        Successful = 1,
        All = 2,
    }
    public enum TaltatiaLogLoginsOrmEnum
    {
        Dba = 10,
        Successful = 20,
        All = 30,
    }
    public enum TaltatiaLoginMode
    {
        None = 0,
        Admin = 1,
        Random = 2,
        Full = 3,
        Compatible = 4,
    }
    public enum TaltatiaLoginOnBehalf
    {
        None = 0,
        Read = 1,
        Write = 2,
    }
    public enum TaltatiaLoginOnBehalfOrmEnum
    {
        None = 10,
        Read = 20,
        Write = 30,
    }
    /// <summary>
    /// Number and Numeric are Decimal, Count is Integer, under the names the mask code uses.
    /// </summary>
    public enum TaltatiaMaskType
    {
        String = 0,
        Decimal = 1,
        Number = 1,
        Numeric = 1,
        Integer = 2,
        Count = 2,
        DateTime = 3,
        None = 4,
        Date = 5,
        Text = 6,
        Bool = 7,
        Dynamic = 8,
    }
    public enum TaltatiaModificationType
    {
        Insert = 0,
        Remove = 1,
    }
    public enum TaltatiaSerializationTargetOrmEnum
    {
        Binary = 10,
        Xml = 20,
    }
    /// <summary>
    /// The five TaltatiaServerDb...Type enums share the members Never, New, NotBig and All at 10 to
    /// 40, so their values correspond member for member.
    /// </summary>
    public enum TaltatiaServerDbCharToVarcharType
    {
        Never = 10,
        New = 20,
        NotBig = 30,
        All = 40,
    }
    public enum TaltatiaServerDbConnTypeEnum
    {
        Firm = 10,
        MsSql = 20,
        SybaseAse = 30,
        OleDb = 40,
        Odbc = 50,
    }
    public enum TaltatiaServerDbDateTime2Type
    {
        Never = 10,
        New = 20,
        NotBig = 30,
        All = 40,
    }
    public enum TaltatiaServerDbDecToIntType
    {
        Never = 10,
        New = 20,
        NotBig = 30,
        All = 40,
    }
    public enum TaltatiaServerDbLogicalBitType
    {
        Never = 10,
        New = 20,
        NotBig = 30,
        All = 40,
    }
    public enum TaltatiaServerDbVarcharMaxType
    {
        Never = 10,
        New = 20,
        NotBig = 30,
        All = 40,
    }
    public enum TaltatiaServerDistributionChannelEnum
    {
        Alfa = 10,
        Beta = 20,
        PreRelease = 30,
        Release = 40,
    }
    public enum TaltatiaServerPurposeEnum
    {
        Production = 1,
        Test = 2,
        BackUp = 3,
        Agent = 4,
        Other = 5,
        Supervision = 6,
    }
    /// <summary>
    /// Has no Supervision member, so TaltatiaServerPurposeEnum.Supervision cannot be mapped to this
    /// enum.
    /// </summary>
    public enum TaltatiaServerPurposeOrmEnum
    {
        /// <summary>
        /// Each value is ten times the TaltatiaServerPurposeEnum value of the same name: BackUp, 3,
        /// becomes 30.
        /// </summary>
        Production = 10,
        Test = 20,
        BackUp = 30,
        Agent = 40,
        Other = 50,
    }
    public enum TaltatiaServerTcpEncryptionEnum
    {
        Plain = 10,
        GZip = 20,
        SymmetricFast = 30,
        Symmetric = 40,
        Asymmetric = 50,
    }
    public enum TaltatiaServerTcpTypeEnum
    {
        LicenseServer = 10,
        ServiceManagement = 20,
        Loader = 30,
        Application = 40,
        Agent = 50,
    }
    public enum TaltatiaServerWebAppLoginType
    {
        Anonymous = 10,
        Dialog = 20,
        Integrated = 30,
        Basic = 40,
        OAuth = 50,
    }
    /// <summary>
    /// Each Blazor member is its plain counterpart plus 100, as with WebDavFolder at 90 and
    /// BlazorWebDavFolder at 190, so value % 100 recovers the plain kind and value &gt;= 100 marks
    /// a Blazor kind.
    /// </summary>
    public enum TaltatiaServerWebTypeEnum
    {
        Web = 10,
        WebApp = 20,
        WebAppSurvey = 30,
        WebAppAttachShare = 40,
        WebDavDms = 80,
        WebDavFolder = 90,
        BlazorWeb = 110,
        BlazorWebApp = 120,
        BlazorWebAppSurvey = 130,
        BlazorWebAppAttachShare = 140,
        BlazorWebDavDms = 180,
        BlazorWebDavFolder = 190,
    }
    public enum TaltatiaTextPartType
    {
        Day = 0,
        Month = 1,
        Year = 2,
        Hour = 3,
        Minute = 4,
        Second = 5,
        Millisecond = 6,
        DigitRequired = 7,
        DigitOptional = 8,
        GroupSeparator = 9,
        DecimalSeparator = 10,
        Minus = 11,
        UpperLetter = 12,
        LowerLetter = 13,
        Digit = 14,
        Alphanumeric = 15,
        AnyCharacter = 16,
        StaticText = 17,
        // Names the mask provider uses for the same parts.
        NumberRequired = DigitRequired,
        /// <summary>
        /// These names share values with the members above, so a switch cannot list both names of a
        /// pair as separate cases, and Enum.ToString may print either name.
        /// </summary>
        NumberOptional = DigitOptional,
        ThousandSeparator = GroupSeparator,
        Sign = Minus,
        AllUpper = UpperLetter,
        AllLower = LowerLetter,
        Unknown = Digit,
        LetterOrDigit = Alphanumeric,
        Any = AnyCharacter,
        None = StaticText,
    }
    public enum LicenceDataSourceType
    {
        Production = 10,
        Test = 20,
        Development = 30,
        ColdStandBy = 40,
        Other = 90,
    }
    public delegate bool OperationProgressDelegate(string msg, long pos, long len);
    /// <summary>
    /// Each non-null kind is even and its nullable twin is the next odd value, so value &amp; 1
    /// tells whether a kind is nullable and value &amp; ~1 gives the base kind; for example,
    /// DecimalNull 5 &amp; ~1 = 4, Decimal.
    /// </summary>
    public enum OrmDataFieldTypeEnum
    {
        Bool = 0,
        BoolNull = 1,
        DateTime = 2,
        DateTimeNull = 3,
        Decimal = 4,
        DecimalNull = 5,
        Enum = 6,
        EnumNull = 7,
        Int = 8,
        IntNull = 9,
        Long = 10,
        LongNull = 11,
        String = 12,
        StringNull = 13,
    }
    public enum PBArrayDataChangeType
    {
        ItemAdded = 0,
        ItemInserted = 1,
        ItemDeleted = 2,
        ItemChanged = 3,
        Sort = 4,
    }
    public enum PBParmType
    {
        TypeUnknown = 0,
        TypeInt = 1,
        TypeDecimal = 2,
        TypeDateTime = 3,
        TypeString = 4,
        TypeBlob = 5,
    }
    public enum PaddingPositions
    {
        Left = 0,
        Right = 1,
    }
    /// <summary>
    /// The values do not match System.Globalization.CalendarWeekRule, where FirstDay is 0 rather
    /// than 2, so neither enum can be cast to the other.
    /// </summary>
    public enum WeekNumberingType
    {
        No = 0,
        FirstFourDayWeek = 1,
        FirstDay = 2,
        FirstFullWeek = 3,
        NotFullInLastYear = 4,
    }
}
