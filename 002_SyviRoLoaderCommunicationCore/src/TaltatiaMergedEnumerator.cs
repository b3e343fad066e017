using System.Collections;

namespace SyviRo.Loader.CommunicationCore
    {
    /// <summary>
    /// Useful for merging 2 IEnumerable interfaces and - importantly - turning 
    /// them into a single IEnumerable again (from 2 IEnumerables). This is 
    /// not otherwise possible and can be very useful when you need to merge 
    /// 2 IEnumerables and are passing them into a method that accepts a single 
    /// IEnumerable of the same Type.
    /// </summary>
    public class TaltatiaMergedEnumerator<T> : IEnumerator<T>
        {
        #region Private Fields

        IEnumerable<T> enumerable1, enumerable2;

        /// <summary>
        /// Guarantee that we always start with enumerable1.
        /// </summary>
        bool firstEnumerator;
        /// <summary>
        /// This starts on enumerable1's enumerator and switches to enumerable2's once the first is
        /// exhausted.
        /// </summary>
        IEnumerator<T> currentEnumerator;

        #endregion

        #region Properties

        public T Current => currentEnumerator.Current;

        /// <summary>
        /// Current is only meaningful after MoveNext has returned true, as with any enumerator.
        /// </summary>
        object? IEnumerator.Current => currentEnumerator.Current;

        #endregion

        #region Public Methods
        
        /// <summary>
        /// The inner enumerators are not disposed here.
        /// </summary>
        public void Dispose()
            {
            }

        public bool MoveNext()
            {
            if (currentEnumerator.MoveNext())
                return true;

            // The switch to enumerable2 happens only once. After that, a false from the second
            // enumerator ends enumeration for good.
            if (firstEnumerator)
                {
                firstEnumerator = false;
                currentEnumerator = enumerable2.GetEnumerator();
                return currentEnumerator.MoveNext();
                }

            return false;
            }

        public void Reset()
            {
            // Reset takes a fresh enumerator from enumerable1 rather than resetting the old one,
            // so it works even for sources whose enumerators cannot reset.
            currentEnumerator = enumerable1.GetEnumerator();
            firstEnumerator = true;
            }

        #endregion

        #region Constructor

        /// <summary>
        /// Useful for merging 2 IEnumerables, and - importantly - turning them into 
        /// a single IEnumerable again (from 2 IEnumerables). This is not otherwise 
        /// possible and can be very useful when you need to merge 2 IEnumerables and 
        /// are passing them into a method that accepts a single IEnumerable of the same Type.
        /// </summary>
        public TaltatiaMergedEnumerator(IEnumerable<T> enumerable1, IEnumerable<T> enumerable2)
            {
            if (enumerable1 == null)
                throw new ArgumentNullException("enumerable1");
            if (enumerable2 == null)
                throw new ArgumentNullException("enumerable2");

            this.enumerable1 = enumerable1;
            this.enumerable2 = enumerable2;
            // The first enumerator is obtained eagerly in the constructor. enumerable2 is not
            // touched until the first is exhausted.
            this.currentEnumerator = enumerable1.GetEnumerator();
            this.firstEnumerator = true;
            }

        #endregion
        }
    }
