namespace Quartz.Collection;

/// <summary>
/// A <see cref="ISet" /> that further provides a total ordering on
/// its elements.  The elements are ordered using their {@link Comparable
/// natural ordering}, or by a {@link Comparator} typically
/// provided at sorted set creation time.
/// <p>
/// Note: Great care must be exercised if mutable objects are used as set
/// elements.  The behavior of a ISortedSet is not specified if the value of an object is changed in a manner that affects equals comparisons while the object is an element in the set.  </p>
/// </summary>
public interface ISortedSet : ISet
{
    /// <summary> 
    /// Returns an ISortedSet view of the portion of this ISortedSet
    /// greater than or equal to fromElement.
    /// 
    /// The returned ISortedSet is backed by this parent ISortedSet.  Thus, changes
    /// in the returned sorted set are reflected in this sorted set, and vice-versa.  
    /// 
    /// </summary>
    /// <param name="limit"> the starting value to be in the new tail set.
    /// </param>
    /// <returns> a view of the portion of this sorted set greater than or
    /// equal to fromElement
    /// </returns>
    ISortedSet TailSet(object limit);
}
