/*
 * Wraps an evaluated expression result as a type tag plus content, where the content setter turns
 * each accepted input into one stored form per tag: string, decimal, DateTime or TaltatiaBool. The
 * static helpers map CLR types to tags and back, and convert objects between supported types.
 * ExpressionEvaluator passes a syntax tree to the root node's EvaluateTree and turns the resulting
 * EvaluatorValue into text. TryInterpretTree turns any failure other than a thread abort into "!",
 * and EvaluatorValue.ToString quotes a real "!" so that it is not read as that error marker.
 */
using System.Drawing;
using System.Globalization;
using SyviRo.Utils.Parser;

namespace SyviRo.Utils
{
    /// <summary>
    /// Atributy funkcí, které jsou "kontextové"
    /// </summary>
    public class ContextualFunctionAttribute : Attribute
    {
        public ContextualFunctionAttribute()
        {

        }
    }

    public class EvaluatorValue
    {
        /// <summary>
        /// The content is converted only when it is assigned, so changing DataType afterwards
        /// leaves the stored content in its old form.
        /// </summary>
        public EvaluatorValueType DataType;
        private object? dataContent = null;

        public object? DataContent
        {
            get => dataContent;
            set
            {
                // Null is accepted under every tag and skips the switch below, so a Bool or Number
                // value can still hold null content.
                if (value == null)
                {
                    dataContent = null;
                    return;
                }

                // Stored content is normalised by DataType: String holds a string, Number a
                // decimal, DateTime a DateTime and Bool a TaltatiaBool. Any other type throws. So
                // DataType must be set before DataContent, as the constructor does.
                switch (DataType)
                {
                    case EvaluatorValueType.String:
                        if (value is string)
                        {
                            dataContent = value;
                        }
                        else if (value is Image imgx)
                        {
                            byte[] arrx;

                            using (MemoryStream ms = new MemoryStream())
                            {
                                imgx.Save(ms, imgx.RawFormat);
                                arrx = ms.ToArray();
                            }

                            dataContent = Convert.ToBase64String(arrx);
                        }
                        else
                        {
                            throw new NotImplementedException();
                        }
                        break;
                    case EvaluatorValueType.Number:
                        if (value is decimal)
                        {
                            decimal decimalVal = (decimal)value;

                            dataContent = decimalVal;
                        }
                        else if (value is int)
                        {
                            int intVal = (int)value;

                            dataContent = (decimal)intVal;
                        }
                        else if (value is double)
                        {
                            double doubleVal = (double)value;

                            // An explicit double-to-decimal conversion throws OverflowException
                            // for NaN, infinities or magnitudes outside the decimal range.
                            dataContent = (decimal)doubleVal;
                        }
                        else
                        {
                            throw new NotImplementedException();
                        }
                        break;
                    case EvaluatorValueType.DateTime:
                        if (value is DateTime)
                        {
                            DateTime datetimeVal = (DateTime)value;

                            dataContent = datetimeVal;
                        }
                        else
                        {
                            throw new NotImplementedException();
                        }
                        break;
                    case EvaluatorValueType.Bool:

                        // Checks run from most to least exact: an existing TaltatiaBool first,
                        // then a plain bool through its conversion, then anything
                        // TaltatiaBool.IsBoolable accepts through TaltatiaBool.Get.
                        if (value is TaltatiaBool)
                        {
                            dataContent = (TaltatiaBool)value;
                        }
                        else if (value is bool)
                        {
                            bool realbool = (bool)value;
                            dataContent = (TaltatiaBool)realbool;
                        }
                        else if (TaltatiaBool.IsBoolable(value))
                        {
                            dataContent = TaltatiaBool.Get(value);
                        }
                        else
                        {
                            throw new NotImplementedException();
                        }

                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Reports the declared CLR type for the tag, so Number reports nullable decimal even
        /// though the stored content is a plain decimal.
        /// </summary>
        public Type Type
        {
            get => ValueType2Type(DataType);
        }

        public bool DataContentBool => TaltatiaBool.GetBool(DataContent);
        public bool? DataContentNullableBool => TaltatiaBool.GetNullableBool(DataContent);
        public bool? DataContentTaltatiaBool => TaltatiaBool.Get(DataContent);
        /// <summary>
        /// The direct cast throws InvalidCastException for non-string content, such as the decimal
        /// stored under Number, and returns null for null content.
        /// </summary>
        public string DataContentString => (string)DataContent;
        /// <summary>
        /// The cast to IConvertible throws for content that does not implement it, such as a
        /// TaltatiaBool, unless TaltatiaBool implements it. Null content gives 0.
        /// </summary>
        public decimal DataContentDecimal => ((IConvertible)DataContent)?.ToDecimalInvariant() ?? 0;
        public decimal? DataContentNullableDecimal => ((IConvertible?)DataContent)?.ToDecimalInvariant();
        /// <summary>
        /// Converts through ToIntInvariant and then widens back to decimal, so the result is a
        /// whole number typed as decimal; null content gives 0.
        /// </summary>
        public decimal DataContentInt => (decimal)(((IConvertible)DataContent)?.ToIntInvariant() ?? 0);
        public decimal? DataContentNullableInt => (decimal?)((IConvertible?)DataContent)?.ToIntInvariant();
        /// <summary>
        /// Null content gives DateTime.MinValue rather than throwing.
        /// </summary>
        public DateTime DataContentDateTime => ((IConvertible)DataContent)?.ToDateTimeInvariant() ?? DateTime.MinValue;
        public DateTime? DataContentNullableDateTime => ((IConvertible?)DataContent)?.ToDateTimeInvariant();

        /// <summary>
        /// The default value is a String-tagged value with null content.
        /// </summary>
        public EvaluatorValue() : this(EvaluatorValueType.String, null) { }
        /// <summary>
        /// Infers the tag from the runtime type of the content, so the argument must not be null,
        /// and a type that Type2ValueType cannot map throws NotImplementedException.
        /// </summary>
        public EvaluatorValue(object DataContent) : this(Type2ValueType(DataContent.GetType()), DataContent) { }
        public EvaluatorValue(EvaluatorValueType DataType, object? DataContent)
        {
            // DataType is assigned before DataContent so that the setter converts the content by
            // the new tag.
            this.DataType = DataType;
            this.DataContent = DataContent;
        }

        public static Type ValueType2Type(EvaluatorValueType t) =>
            t switch
            {
                EvaluatorValueType.String => ObjectExtensions.TypeOfString,
                EvaluatorValueType.Number => ObjectExtensions.TypeOfNullableDecimal,
                EvaluatorValueType.DateTime => ObjectExtensions.TypeOfNullableDateTime,
                EvaluatorValueType.Bool => ObjectExtensions.TypeOfTaltatiaBool,
                _ => throw new NotImplementedException()
            };

        /// <summary>
        /// Types are matched exactly; the nullable forms of int, decimal, double and DateTime are
        /// listed alongside the plain ones. Any Image subclass, such as Bitmap, maps to String
        /// because the setter stores images as Base64 text.
        /// </summary>
        public static EvaluatorValueType Type2ValueType(Type t)
        {
            if (t == ObjectExtensions.TypeOfString) return EvaluatorValueType.String;
            if (t == ObjectExtensions.TypeOfInt || t == ObjectExtensions.TypeOfNullableInt || t == ObjectExtensions.TypeOfDecimal || t == ObjectExtensions.TypeOfNullableDecimal || t == ObjectExtensions.TypeOfDouble || t == ObjectExtensions.TypeOfNullableDouble) return EvaluatorValueType.Number;
            if (t == ObjectExtensions.TypeOfDateTime || t == ObjectExtensions.TypeOfNullableDateTime) return EvaluatorValueType.DateTime;
            if (TaltatiaBool.IsBoolableType(t)) return EvaluatorValueType.Bool;
            if (typeof(Image).IsAssignableFrom(t)) return EvaluatorValueType.String;
            throw new NotImplementedException();
        }

        /// <summary>
        /// Uses the runtime type of obj as the source type; null passes through unchanged.
        /// </summary>
        public static object? ChangeType(object? obj, Type newType)
        {
            if (obj == null) return obj;
            return ChangeType(obj, newType, obj.GetType());
        }

        public static object? ChangeType(object? obj, Type newType, Type oldType)
        {
            if (obj == null) return obj;
            // When the source and target types are the same, the object is returned unchanged.
            // Otherwise, each target type has fast paths for int, decimal and double before
            // falling back to the IConvertible invariant helpers. That cast throws
            // InvalidCastException for objects that do not implement IConvertible.
            if (oldType != null && oldType == newType) return obj;

            if (newType == ObjectExtensions.TypeOfString)
            {
                if (obj is string) return obj;
                return obj.ToString();
            }
            else if (newType == ObjectExtensions.TypeOfInt)
            {
                if (obj is int) return (int)obj;
                // A decimal-to-int cast truncates toward zero, so 2.9m gives 2 and -2.9m gives -2;
                // a value outside the int range throws OverflowException.
                if (obj is decimal) return (int)(decimal)obj;
                // The checked context makes a double outside the int range throw OverflowException
                // instead of giving an undefined result; 2.9 still truncates to 2.
                if (obj is double) return checked((int)(double)obj);
                return ((IConvertible)obj).ToIntInvariant();
            }
            else if (newType == ObjectExtensions.TypeOfNullableInt)
            {
                if (obj is int) return (int?)obj;
                if (obj is decimal) return (int?)(decimal)obj;
                if (obj is double) return checked((int?)(double)obj);
                // The fallback returns a boxed int, and a boxed int? that has a value boxes to the
                // same object, so callers see no difference.
                return ((IConvertible)obj).ToIntInvariant();
            }
            else if (newType == ObjectExtensions.TypeOfDecimal)
            {
                if (obj is decimal) return (decimal)obj;
                if (obj is int) return (decimal)(int)obj;
                if (obj is double) return (decimal)(double)obj;
                return ((IConvertible)obj).ToDecimalInvariant();
            }
            else if (newType == ObjectExtensions.TypeOfNullableDecimal)
            {
                if (obj is decimal) return (decimal?)obj;
                if (obj is int) return (decimal?)(int)obj;
                if (obj is double) return (decimal?)(double)obj;
                return ((IConvertible)obj).ToDecimalInvariant();
            }
            else if (newType == ObjectExtensions.TypeOfDouble)
            {
                if (obj is double) return (double)obj;
                if (obj is int) return (double)(int)obj;
                if (obj is decimal) return (double)(decimal)obj;
                return ((IConvertible)obj).ToDouble(CultureInfo.InvariantCulture);
            }
            else if (newType == ObjectExtensions.TypeOfNullableDouble)
            {
                if (obj is double) return (double?)obj;
                if (obj is int) return (double?)(int)obj;
                if (obj is decimal) return (double?)(decimal)obj;
                return ((IConvertible)obj).ToDouble(CultureInfo.InvariantCulture);
            }
            else if (newType == ObjectExtensions.TypeOfDateTime)
            {
                if (obj is DateTime) return (DateTime)obj;
                return ((IConvertible)obj).ToDateTimeInvariant();
            }
            else if (newType == ObjectExtensions.TypeOfNullableDateTime)
            {
                if (obj is DateTime) return (DateTime?)obj;
                return ((IConvertible)obj).ToDateTimeInvariant();
            }
            else if (newType == ObjectExtensions.TypeOfBool)
            {
                if (obj is bool) return (bool)obj;
                if (obj is TaltatiaBool) return (bool)(TaltatiaBool)obj;
                // Passes a null format provider, so conversion follows each type's own
                // IConvertible.ToBoolean.
                return ((IConvertible)obj).ToBoolean(null);
            }
            else if (newType == ObjectExtensions.TypeOfNullableBool)
            {
                if (obj is bool) return (bool?)obj;
                if (obj is TaltatiaBool) return (bool?)(TaltatiaBool)obj;
                return ((IConvertible)obj).ToBoolean(null);
            }
            else if (newType == ObjectExtensions.TypeOfTaltatiaBool)
            {
                if (obj is TaltatiaBool) return (TaltatiaBool)obj;
                if (obj is bool) return (TaltatiaBool)(bool)obj;
                return (TaltatiaBool)((IConvertible)obj).ToBoolean(null);
            }
            throw new NotImplementedException();
        }

        public override string? ToString()
        {
            // Null content gives null. Numbers are formatted with ToStringSql, bools pass through
            // PBLower, and other content uses its own ToString.
            if (DataContent == null) return null;
            var str = (DataType == EvaluatorValueType.Number) ? DataContentDecimal.ToStringSql() : DataContent.ToString()!;

            if (DataType == EvaluatorValueType.Bool) str = str.PBLower();

            // A result that is exactly "!" comes back as "\"!\"" so it cannot be mistaken for
            // ExpressionEvaluator.ErrorString.
            if (str == "!")
                return $"\"{str}\"";
            return str;
        }
    }

    public static class ExpressionEvaluator
    {
        /// <summary>
        /// The marker TryInterpretTree returns when evaluation throws.
        /// </summary>
        public const string ErrorString = "!";

        /// <summary>
        /// Returns the result text, null when the evaluated content is null, or ErrorString when
        /// any exception other than ThreadAbortException is thrown.
        /// </summary>
        public static string? TryInterpretTree(AbstractSyntaxTreeNode rootNode, List<Token> tokens, int row, ITaltatiaData data, HashSet<string>? computes, IEvaluatorContext? context)
        {
            try
            {
                return InterpretTreeString(rootNode, tokens, row, data, computes, context);
            }
            catch (ThreadAbortException)
            {
                // A thread abort is rethrown rather than reported as the error marker.
                throw;
            }
            catch
            {
                return ErrorString;
            }
        }

        public static string? InterpretTreeString(AbstractSyntaxTreeNode rootNode, List<Token> tokens, int row, ITaltatiaData data, HashSet<string>? computes, IEvaluatorContext? context)
        {
            // Passes false for onlyType, so the full value is evaluated.
            var evaluatedNode = InterpretTree(false, rootNode, tokens, row, data, computes, context);
            if (evaluatedNode.DataContent == null) return null;

            var resx = evaluatedNode.ToString();
            return resx;
        }

        /// <summary>
        /// Forwards every argument to the root node's EvaluateTree; note that there tokens comes
        /// before onlyType.
        /// </summary>
        public static EvaluatorValue InterpretTree(bool onlyType, AbstractSyntaxTreeNode rootNode, List<Token> tokens, int row, ITaltatiaData data, HashSet<string>? computes, IEvaluatorContext? context)
        {
            var evaluatedNode = rootNode.EvaluateTree(tokens, onlyType, row, data, computes, context);

            return evaluatedNode;
        }
    }
}
