using System.Collections;

namespace SyviRo.Loader.CommunicationCore
    {
    /// <summary>
    /// Provides a flat merged / combined read-only view over 2 IReadOnlyCollection(s). 
    /// This class is largely just a duplicate of TaltatiaMergedCollection except 
    /// using IReadOnlyCollection base interface instead of ICollection (this way 
    /// it is very explicit that it is read-only).
    /// </summary>
    public class TaltatiaMergedReadOnlyCollection<T> : IReadOnlyCollection<T>
        {
        #region Private Fields

        /// <summary>
        /// This keeps live references to both collections, as TaltatiaMergedCollection does.
        /// </summary>
        IReadOnlyCollection<T> collection1, collection2;

        #endregion

        #region Properties

        public int Count => collection1.Count + collection2.Count;

        #endregion

        #region Public methods

        public IEnumerator<T> GetEnumerator()
            {
            // Enumeration yields collection1 in full, then collection2.
            return new TaltatiaMergedEnumerator<T>(collection1, collection2);
            }

        IEnumerator IEnumerable.GetEnumerator()
            {
            return GetEnumerator();
            }

        #endregion

        #region Constructor

        /// <summary>
        /// Both arguments are required. The view reads from them live and never copies them.
        /// </summary>
        public TaltatiaMergedReadOnlyCollection(IReadOnlyCollection<T> collection1, IReadOnlyCollection<T> collection2)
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
