/*
 * Base node of a small XML tree, holding a name, an optional value, a parent link and children
 * keyed by name. AppendChild and RemoveChild keep the parent links and the child map in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using SyviRo.Utils;

namespace SyviRo.Utils
{
    public class TaltatiaXmlNode
    {
        #region Data Members
        public string Name;
        public TaltatiaXmlNode ParentNode = null;
        public string Value = null;
        /// <summary>
        /// Created lazily by the first AppendChild.
        /// </summary>
        public Dictionary<string, TaltatiaXmlNode> ChildNodes = null;

        #endregion

        #region Object Model
        public virtual TaltatiaXmlNode AppendChild(TaltatiaXmlNode newChild)
        {
            if (ChildNodes == null)
                ChildNodes = new Dictionary<string, TaltatiaXmlNode>();

            newChild.ParentNode = this;
            // A second child with an existing name makes Add throw ArgumentException.
            ChildNodes.Add(newChild.Name, newChild);
            return newChild;
        }

        public TaltatiaXmlNode RemoveChild(TaltatiaXmlNode oldChild)
        {
            oldChild.ParentNode = null;
            // Removes whichever child holds oldChild's name, and throws if no child was ever
            // added.
            ChildNodes.Remove(oldChild.Name);

            return oldChild;
        }

        #endregion

        // Initializing function
        #region Constructor
        public TaltatiaXmlNode(string name)
        {
            Name = name;
        }

        #endregion
    }
}
