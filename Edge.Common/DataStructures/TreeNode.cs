/*
 * Builds a generic ordered tree in which each node holds a value, a parent link and a list of
 * children. AddChild and RemoveChild keep the parent link and the parent's child list in step, and
 * AddChild moves a node that already has another parent. GetNode finds siblings through the
 * parent's child list, so its results follow child order, which SortChildren can change. Flatten
 * and TraverseTree take a list of roots and recurse through each one, collecting values or calling
 * a handler per node.
 */
using System;
using System.Collections.Generic;

namespace Edge.Common.DataStructures
{
    /// <summary>
    /// Selects which related node GetNode returns.
    /// </summary>
    public enum NodeType
    {
        Parent,
        PreviousSibling,
        NextSibling,
        FirstChild,
        LastChild
    }

    public class TreeNode<T>
    {
        private T _value;
        /// <summary>
        /// Setting Parent directly changes only this link and no child list; AddChild and
        /// RemoveChild update both sides.
        /// </summary>
        private TreeNode<T> _parent;

        /// <summary>
        /// Kept in insertion order unless SortChildren reorders it; sibling lookups and traversal
        /// order follow it.
        /// </summary>
        private List<TreeNode<T>> _children = new List<TreeNode<T>>();

        //delegates and events
        public delegate void TraverseHandler(TreeNode<T> currentNode);

        #region Traverse Enum
        public enum TraverseType
        {
            PreOrder,
            PostOrder
        }
        #endregion

        #region Constructors
        public TreeNode()
        {
            this._value = default(T);
        }

        public TreeNode(T nodeValue)
        {
            this._value = nodeValue;
        }
        #endregion

        #region Properties
        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        public bool HasChildren
        {
            get
            {
                return (_children.Count > 0);
            }
        }

        public TreeNode<T> Parent
        {
            get
            {
                return _parent;
            }
            set
            {
                _parent = value;
            }
        }

        /// <summary>
        /// Returns a fresh array, so changing the array does not change the tree.
        /// </summary>
        public TreeNode<T>[] Children
        {
            get
            {
                return _children.ToArray();
            }
        }
        #endregion

        #region Instance Methods

        public void Remove()
        {
            if (Parent != null)
                Parent.RemoveChild(this);
        }

        /// <summary>
        /// A null child is ignored. Re-adding a current child does nothing, so no duplicates arise.
        /// A child of another node is first detached from that node.
        /// </summary>
        public void AddChild(TreeNode<T> child)
        {
            if (child == null) return;
            if (child.Parent == this) return;
            if (child.Parent != null)
                child.Remove();

            _children.Add(child);
            child.Parent = this;

        }

        /// <summary>
        /// Clears the child's Parent even if the child was not in this list.
        /// </summary>
        public void RemoveChild(TreeNode<T> child)
        {
            _children.Remove(child);
            child.Parent = null;
        }


        /// <summary>
        /// Get Node, one of parent, previous sibling, 
        /// </summary>
        /// <param name="nodeType"></param>
        /// <returns></returns>
        public TreeNode<T> GetNode(NodeType nodeType)
        {
            // Stays null when there is no parent, so both sibling cases then return null.
            int? myIndex = null;
            switch (nodeType)
            {
                case NodeType.Parent:
                    return (this.Parent);

                case NodeType.PreviousSibling:
                    if (Parent != null)
                        myIndex = this.Parent._children.IndexOf(this);

                    // With the node at index 2 this returns the child at index 1; at index 0 it
                    // returns null.
                    if (myIndex != null && myIndex.Value > 0)
                        return Parent._children[myIndex.Value - 1];

                    return null;

                case NodeType.NextSibling:
                    if (Parent != null)
                        myIndex = this.Parent._children.IndexOf(this);

                    // With 3 children and the node at index 2, 3 < 3 fails and null is returned.
                    if (myIndex != null && (myIndex.Value + 1) < Parent._children.Count)
                        return Parent._children[myIndex.Value + 1];

                    return null;

                case NodeType.FirstChild:
                    if (this._children.Count > 0)
                        return _children[0];

                    return null;

                case NodeType.LastChild:
                    if (this._children.Count > 0)
                        return _children[_children.Count - 1];

                    return null;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Adds values in pre-order, each node before its children. A root A with children B (which
        /// has child C) and D gives A, B, C, D.
        /// </summary>
        private void RecurseBuildFlatList(List<T> targetList)
        {
            targetList.Add(_value);
            foreach (TreeNode<T> child in _children)
            {
                child.RecurseBuildFlatList(targetList);
            }
        }

        /// <summary>
        /// With fewer than two children there is nothing to reorder.
        /// </summary>
        public void SortChildren(IComparer<TreeNode<T>> comparer)
        {
            if (_children.Count > 1)
                _children.Sort(comparer);
        }

        /// <summary>
        /// For the tree A(B, C), PreOrder calls the handler for A, B, C and PostOrder for B, C, A.
        /// </summary>
        void Walk(TreeNode<T>.TraverseType traverseType, TreeNode<T>.TraverseHandler handler)
        {
            if (traverseType == TreeNode<T>.TraverseType.PreOrder)
                handler(this);

            foreach (TreeNode<T> child in _children)
                child.Walk(traverseType, handler);

            if (traverseType == TreeNode<T>.TraverseType.PostOrder)
                handler(this);
        }

        #endregion


        #region StaticMethods

        /// <summary>
        /// Appends each root's pre-order values in the order the roots are listed.
        /// </summary>
        public static List<T> Flatten(List<TreeNode<T>> rootNodes)
        {
            List<T> result = new List<T>();
            foreach (TreeNode<T> rootNode in rootNodes)
            {
                rootNode.RecurseBuildFlatList(result);
            }
            return result;
        }

        public static void TraverseTree(List<TreeNode<T>> rootNodes,
                                        TreeNode<T>.TraverseType traverseType,
                                        TreeNode<T>.TraverseHandler handler)
        {
            // A null handler means no node is visited.
            if (handler == null) return;

            foreach (TreeNode<T> rootNode in rootNodes)
                rootNode.Walk(traverseType, handler);
        }
        #endregion
    }
}
