using System;

namespace SyviRo.Utils
{
    /// <summary>
    /// Three-valued logical value: True, False or Null. Comparisons of nullable values
    /// (PBDecimalNull) give Null when either side is null.
    /// </summary>
    public readonly struct TaltatiaBool : IEquatable<TaltatiaBool>
    {
        private readonly bool? value;

        public static readonly TaltatiaBool Null = new TaltatiaBool(null);

        private TaltatiaBool(bool? value)
        {
            this.value = value;
        }

        public static implicit operator TaltatiaBool(bool b) => new TaltatiaBool(b);
        public static implicit operator bool?(TaltatiaBool b) => b.value;
        /// <summary>
        /// Null reads as false.
        /// </summary>
        public static explicit operator bool(TaltatiaBool b) => b.value == true;

        /// <summary>
        /// Types that hold a logical value: bool, bool? and TaltatiaBool.
        /// </summary>
        public static bool IsBoolableType(Type t) => t == typeof(bool) || t == typeof(bool?) || t == typeof(TaltatiaBool);

        /// <summary>
        /// Null counts as a logical value (Null).
        /// </summary>
        public static bool IsBoolable(object o) => o == null || IsBoolableType(o.GetType());

        /// <summary>
        /// The logical value of o, null for null; any other type throws InvalidCastException.
        /// </summary>
        public static bool? Get(object o) => o switch
        {
            null => null,
            bool b => b,
            TaltatiaBool tb => tb.value,
            _ => throw new InvalidCastException($"Cannot convert {o.GetType().Name} to TaltatiaBool.")
        };

        public static bool GetBool(object o) => Get(o) == true;

        public static bool? GetNullableBool(object o) => Get(o);

        public bool Equals(TaltatiaBool other) => value == other.value;
        public override bool Equals(object obj) => obj is TaltatiaBool other && Equals(other);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.HasValue ? value.Value.ToString() : "Null";
    }
}
