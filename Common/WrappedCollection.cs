using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    /// <summary>
    /// Acts as collection wrapper for base type, such that the primary reference uses a subclass
    /// while the additionally implemented methods use the base type.
    /// The two collection types are wrapped with a Wrapping and Unwrapping functions
    /// </summary>
    /// <typeparam name="TBase">Base class</typeparam>
    /// <typeparam name="TWrap">Subclass wrapping base clas</typeparam>
    public class WrappedCollection<TBase, TWrap>
    {
        private Func<TBase, TWrap> WrapFunc;
        private Func<TWrap, TBase> UnwrapFunc;
        private List<TWrap> Elements;

        public int Count => Elements.Count;
        public TBase this[int index] => UnwrapFunc(Elements[index]);
        public TWrap this[string indexAsString] => Elements[int.Parse(indexAsString)];
        public IEnumerable<TWrap> Wrapped => Elements.Select<TWrap, TWrap>(ee => ee);
        public IEnumerable<TBase> Unwrapped => Elements.Select<TWrap, TBase>(ee => UnwrapFunc(ee));

        public WrappedCollection(Func<TBase, TWrap> wrapFunc, Func<TWrap, TBase> unwrapFunc)
        {
            WrapFunc = wrapFunc;
            UnwrapFunc = unwrapFunc;

            Elements = new List<TWrap>();
        }

        public void Add(TBase elem)
        {
            if (elem is TWrap)
            {
                Elements.Add((TWrap)(object)elem);
            }
            else
            {
                Elements.Add(WrapFunc(elem));
            }            
        }

        public void Add(TWrap elem)
        {
            Elements.Add(elem);
        }
        public void AddRange(IEnumerable<TBase> many)
        {
            many.ForEach(Add);
        }

        public void AddRange(IEnumerable<TWrap> many)
        {
            many.ForEach(Add);
        }
        public void Insert(int index, TBase item)
        {
            if (item is TWrap)
            {
                Elements.Insert(index, (TWrap)(object)item);
            }
            else
            {
                Elements.Insert(index, WrapFunc(item));
            }        
        }
        public void Insert(int index, TWrap item)
        {
            Elements.Insert(index, item);
        }
        /// <summary>
        /// Inserts this item offset-elements away from other's position
        /// </summary>
        /// <param name="offsetItem">Item to locate</param>
        /// <param name="offset">Offset from the item</param>
        /// <param name="item">Item to insert this offset away from given item</param>
        public void Insert(TBase offsetItem, int offset, TBase item)
        {
            if(offsetItem is TWrap)
            {
                offsetItem = UnwrapFunc((TWrap)(object)offsetItem);
            }
            int newIndex = -1;

            for (int i = 0; i < Count; i++)
            {
                TBase comp = UnwrapFunc(Elements[i]);
                bool isEqual = EqualityComparer<TBase>.Default.Equals(comp, offsetItem);
                if (isEqual)
                {
                    newIndex = i + offset;
                    if (newIndex >= 0)
                    {
                        break;
                    }
                    else
                    {
                        newIndex = 0;
                        break;
                    }
                }
            }

            if (newIndex >= 0)
            {
                // An item already before the position moves it one back once it is removed
                var oldIndex = Unwrapped.ToList().IndexOf(item is TWrap ? UnwrapFunc((TWrap)(object)item) : item);
                Remove(item);
                Insert(oldIndex >= 0 && oldIndex < newIndex ? newIndex - 1 : newIndex, item);
            }

        }
        public void Remove(TBase item)
        {
            if (item is TWrap)
            {
                Remove((TWrap)(object)item);
                return;
            }
            for (int i = 0; i < Count; i++)
            {
                TBase comp = UnwrapFunc(Elements[i]);
                bool isEqual = EqualityComparer<TBase>.Default.Equals(comp, item);
                if (isEqual)
                {
                    Elements.RemoveAt(i);
                    break;
                }
            }
        }
        public void Remove(TWrap item)
        {
            Elements.Remove(item);
        }
        public void RemoveAt(int index)
        {
            Elements.RemoveAt(index);
        }
    }
}
