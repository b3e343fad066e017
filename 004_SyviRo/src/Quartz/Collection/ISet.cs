using System;
using System.Collections;

namespace Quartz.Collection;

/// <summary>
/// A collection that contains no duplicate elements.  More formally, sets
/// contain no pair of elements <code>e1</code> and <code>e2</code> such that
/// <code>e1.equals(e2)</code>, and at most one null element.  As implied by
/// its name, this interface models the mathematical <i>set</i> abstraction.
/// <p>
/// Read-Only or immutable versions of the ISortedSet can be created by using the
/// <see cref="ArrayList.ReadOnly(ArrayList)"/> method.  This returns
/// an implementation that will throw an  <see cref="NotSupportedException" />
/// when a write method ( Add(object obj), Clear() ) is attempted.  This is different than
/// the Java implementation where
/// the Unmutable version will throw an UnsupportedOperation exception when
/// trying to insert a duplicate into the ISortedSet. The Java implementation
/// also had methods defined below (e.g. <code>addAll</code>).
/// </p>
/// <p>
/// The Set interface places additional stipulations, beyond those
/// inherited from the Collection interface, on the contracts of all
/// constructors and on the contracts of the <code>add</code>,
/// <code>equals</code> and <code>hashCode</code> methods.
///
/// Declarations for other inherited methods are also included
/// here for convenience.  (The specifications accompanying these
/// declarations have been tailored to the Set interface, but they do
/// not contain any additional stipulations.)
///
/// The additional stipulation on constructors is, not surprisingly,
/// that all constructors must create a set that contains no duplicate
/// elements (as defined above).
///
/// Note: Great care must be exercised if mutable objects are used as set
/// elements. The behavior of a ISortedSet is not specified if the value of an
/// object is changed in a manner that affects equals comparisons while the
/// object is an element in the set.  </p>
/// ref: http://java.sun.com/docs/books/tutorial/collections/interfaces/set.html
/// </summary>
public interface ISet : ICollection, IList
{
    /// <summary>
    /// Adds the specified element to this set if it is not already present
    /// (optional operation).  More formally, adds the specified element,
    /// <code>obj</code>, to this set if the set contains no element
    /// <code>e2</code> such that <code>(obj==null ? e2==null :
    /// obj.equals(e2))</code>.  If this set already contains the specified
    /// element, the call leaves this set unchanged and returns
    /// <code>false</code>.
    /// </summary>
    /// <param name="obj">element to be added to this set</param>
    /// <returns><see langword="true" /> if this set did not already contain the specified
    /// element</returns>
    new bool Add(object obj);

    /// <summary>
    /// Adds all of the elements in the specified collection to this set if
    /// they're not already present  (optional operation).  If the specified
    /// collection is also a set, the <tt>addAll</tt> operation effectively
    /// modifies this set so that its value is the <i>union</i> of the two
    /// sets.  The behavior of this operation is unspecified if the specified
    /// collection is modified while the operation is in progress.
    /// </summary>
    /// <param name="c">collection whose elements are to be added to this set.</param>
    /// <returns><see langword="true" /> if this set changed as a result of the call.</returns>
    /// <see cref="Add(Object)"></see>
    bool AddAll(ICollection c);
    
    /// <summary>
    /// Returns the first (lowest) element currently in this sorted set.
    /// </summary>
    /// <returns> the first (lowest) element currently in this sorted set. </returns>
    object First();
}
