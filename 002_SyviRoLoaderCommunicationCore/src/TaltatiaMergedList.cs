using System.Collections;

namespace SyviRo.Loader.CommunicationCore
    {
    /// <summary>
    /// Provides a flat merged / combined view over 2 IList(s). It comprises a 
    /// read/write index accessor to be able to select an element by 0 based index. 
    /// The dividing line in the merged indexer is the Count of the first list: 
    /// any index less than list1.Count is in list1, anything at or above it is 
    /// in list2 (at index - list1.Count). The same rule applies to Insert and 
    /// RemoveAt, so inserting at index = list1.Count inserts into list2 at index 0.
    /// </summary>
    public sealed class TaltatiaMergedList<T> : TaltatiaMergedCollection<T>, IList<T>, IReadOnlyList<T>
        {
        #region Private Fields

        /// <summary>
        /// These alias the same objects passed to the base class. The base handles Add, Remove and
        /// Count, and these fields provide the indexed access.
        /// </summary>
        IList<T> list1, list2;

        #endregion

        #region Properties

        public T this[int index]
            {
            get
                {
                // The split point is read live on every call, so changes to list1's size shift
                // which element an index refers to.
                if (index < list1.Count)
                    return list1[index];
                else
                    return list2[index - list1.Count];
                }
            set
                {
                if (index < list1.Count)
                    list1[index] = value;
                else
                    list2[index - list1.Count] = value;
                }
            }

        #endregion

        #region Public Methods

        IEnumerator IEnumerable.GetEnumerator()
            {
            return GetEnumerator();
            }

        public int IndexOf(T item)
            {
            // A match in list1 wins, giving the lowest merged index. A list2 position is shifted
            // by list1.Count, so with 4 items in list1, list2's index 1 becomes 5.
            int index = list1.IndexOf(item);
            if (index < 0)
                {
                index = list2.IndexOf(item);
                if (index >= 0)
                    index += list1.Count;
                }
            return index;
            }

        /// <summary>
        /// Insert an item into the merged list at the given index. Indexes below 
        /// list1's Count insert into list1, otherwise into list2 at index - list1's Count.
        /// </summary>
        public void Insert(int index, T item)
            {
            // An index equal to list1.Count goes to the front of list2, not the end of list1.
            // Appending to list1 through the merged view is not possible.
            if (index < list1.Count)
                list1.Insert(index, item);
            else
                list2.Insert(index - list1.Count, item);
            }

        public void RemoveAt(int index)
            {
            if (index < list1.Count)
                list1.RemoveAt(index);
            else
                list2.RemoveAt(index - list1.Count);
            }

        #endregion

        #region Constructor

        public TaltatiaMergedList(IList<T> list1, IList<T> list2)
            : base(list1, list2)
            {
            this.list1 = list1;
            this.list2 = list2;
            }

        #endregion
        }
    }
