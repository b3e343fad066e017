using System.Collections;

namespace SyviRo.Loader.CommunicationCore
    {
    /// <summary>
    /// Provides a flat merged / combined view over 2 ICollections.
    /// This collection is shallow, and retains references to the passed in 
    /// collections. Any changes made to the underlying collections are also 
    /// instantly reflected to anyone using this flat merged collection (and 
    /// vice versa).
    /// </summary>
    public class TaltatiaMergedCollection<T> : ICollection<T>, IReadOnlyCollection<T>
        {
        #region Private Fields

        /// <summary>
        /// References are held, not copies. Every member reads the live state of both collections.
        /// </summary>
        ICollection<T> collection1, collection2;

        #endregion

        #region Properties

        /// <summary>
        /// The number of items in the collection.
        /// </summary>
        public int Count => collection1.Count + collection2.Count;

        /// <summary>
        /// <b>true</b> if at least one of the underlying collections is readonly; 
        /// otherwise <b>false</b>.
        /// </summary>
        public bool IsReadOnly => collection1.IsReadOnly || collection2.IsReadOnly;

        #endregion

        #region Public Methods

        public IEnumerator<T> GetEnumerator()
            {
            // Enumeration yields all of collection1, then all of collection2.
            return new TaltatiaMergedEnumerator<T>(collection1, collection2);
            }

        IEnumerator IEnumerable.GetEnumerator()
            {
            return GetEnumerator();
            }

        /// <summary>
        /// Add a new item to the collection. The item is added to the second collection.
        /// </summary>
        public void Add(T item)
            {
            // New items always go into the second collection, so they enumerate last.
            collection2.Add(item);
            }

        /// <summary>
        /// Clear the collection (both underlying collections).
        /// </summary>
        public void Clear()
            {
            collection1.Clear();
            collection2.Clear();
            }

        /// <summary>
        /// Determine if the collection contains a given item or not.
        /// </summary>
        public bool Contains(T item)
            {
            // This returns true if either collection holds the item. A duplicate held by both is
            // still counted twice by Count.
            return collection1.Contains(item) || collection2.Contains(item);
            }

        /// <summary>
        /// Copy the whole collection to an array, starting at the given array index.
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex)
            {
            collection1.CopyTo(array, arrayIndex);
            // The second block is offset by the first collection's Count. For example, if
            // collection1 has 3 items and arrayIndex is 2, collection2 starts at index 5. The
            // array must hold Count items from arrayIndex onward.
            collection2.CopyTo(array, arrayIndex + collection1.Count);
            }

        /// <summary>
        /// Remove the given item from both underlying collections. Returns true 
        /// if it was removed from at least one of them.
        /// </summary>
        public bool Remove(T item)
            {
            // Both removals always run, with no short-circuit, so a value present in each
            // collection loses one occurrence from each.
            bool removed1 = collection1.Remove(item);
            bool removed2 = collection2.Remove(item);

            return removed1 || removed2;
            }

        #endregion

        #region Constructor

        /// <summary>
        /// Merge 2 collections. This collection is shallow, and retains references 
        /// to the passed in collections. Any changes made to the underlying collections 
        /// are instantly reflected to anyone using this merged flat collection (and vice versa).
        /// </summary>
        public TaltatiaMergedCollection(ICollection<T> collection1, ICollection<T> collection2)
            {
            if (collection1 == null)
                throw new ArgumentNullException("collection1");
            if (collection2 == null)
                throw new ArgumentNullException("collection2");

            this.collection1 = collection1;
            this.collection2 = collection2;
            }

        #endregion
        }
    }
