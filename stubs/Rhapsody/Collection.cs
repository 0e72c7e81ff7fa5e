// Stand-in for Rhapsody's collections: 1-based, as the tool's are.
using System;
using System.Collections;
using System.Collections.Generic;
using rhapsody2;

namespace RhapsodyStandIn
{
    /// <summary>
    /// A view of a list of the model, or a new list of values. Items and the indexer count from 1.
    /// </summary>
    public class Collection : RPCollection
    {
        internal readonly IList List;

        public Collection(IList list = null)
        {
            List = list ?? new List<object>();
        }

        public int Count => List.Count;

        public Array Items
        {
            get
            {
                Array items = Array.CreateInstance(typeof(object), new[] { List.Count }, new[] { 1 });
                for (int i = 0; i < List.Count; i++)
                    items.SetValue(List[i], i + 1);
                return items;
            }
        }

        public object this[int index] => List[index - 1];

        public void setSize(int size)
        {
            while (List.Count < size)
                List.Add(null);
            while (List.Count > size)
                List.RemoveAt(List.Count - 1);
        }

        public void setString(int index, ref string val) => List[index - 1] = val;

        public void empty() => List.Clear();

        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }
}
