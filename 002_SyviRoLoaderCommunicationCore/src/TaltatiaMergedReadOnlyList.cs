namespace SyviRo.Loader.CommunicationCore
    {
    /// <summary>
    /// Merge 2 IReadOnlyList(s) together as if you are dealing with a single IReadOnlyList.
    /// </summary>
    public sealed class TaltatiaMergedReadOnlyList<T> : TaltatiaMergedReadOnlyCollection<T>, IReadOnlyList<T>
        {
        #region Private Fields

        IReadOnlyList<T> list1, list2;

        #endregion

        #region Properties

        public T this[int index]
            {
            get
                {
                // The boundary is list1.Count, re-read on every access. An index at or above it
                // maps to list2 at index - list1.Count. For example, with 3 items in list1, index
                // 3 maps to list2[0].
                if (index < list1.Count)
                    return list1[index];
                else
                    return list2[index - list1.Count];
                }
            }

        #endregion

        #region Constructor

        /// <summary>
        /// Merge 2 IReadOnlyList(s) together as if you are dealing with a single IReadOnlyList.
        /// </summary>
        public TaltatiaMergedReadOnlyList(IReadOnlyList<T> list1, IReadOnlyList<T> list2)
            : base(list1, list2)
            {
            // These alias the same lists given to the base, which handles Count and enumeration.
            this.list1 = list1;
            this.list2 = list2;
            }

        #endregion
        }
    }
