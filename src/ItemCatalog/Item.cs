/*
 * A tree node for catalog entries. Each item owns an ordered child list, knows its parent, and
 * keeps OrderID equal to its index among siblings as children are added, inserted or removed. The
 * item is its own enumerator over its children, so a foreach over an item resets and advances one
 * shared index. It supports lookup by child name or index, random selection of valid descendants,
 * a change event, and conversion to and from a nested hash, with subclass fields added through
 * SaveToHash and LoadHash.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ItemCatalog
{
    public class Item : IEnumerator<Item>, IEnumerator, IDisposable
    {
        public delegate int Randomizer(Item i);

        public Item parent;

        private bool _expanded;

        private Action OnItemChange;

        public string Name = string.Empty;

        public Randomizer RandomDeterminer = DefaultRandomizer;

        private List<Item> Container = new List<Item>();

        private int CurrentIndex = -1;

        /// <summary>
        /// Scratch list shared by every GetRandom call and cleared at the start of each call.
        /// </summary>
        private static List<Item> R_Available = new List<Item>();

        public override string ToString()
        {
            return $"Blank Item at {FullName}";
        }

        public int OrderID { get; private set; }

        /// <summary>
        /// Falls back to the item's index among its siblings when the name is empty.
        /// </summary>
        public string ReadableName
        {
            get
            {
                if (!string.IsNullOrEmpty(Name))
                {
                    return Name;
                }
                return OrderID.ToString();
            }
        }

        /// <summary>
        /// Joins ReadableName from the root down with underscores. For example, an unnamed third
        /// child of an item named "Hats" gives "Hats_2".
        /// </summary>
        public string FullName
        {
            get
            {
                string text = string.Empty;
                Item item = this;
                while (item != null)
                {
                    if (text.Length == 0)
                    {
                        text = item.ReadableName;
                    }
                    else
                    {
                        text = item.ReadableName + "_" + text;
                    }
                    item = item.parent;
                }
                return text;
            }
        }

        public bool expanded
        {
            get
            {
                // Never reports expanded for an item that cannot expand, whatever value was
                // stored.
                return AllowExpansion && _expanded;
            }
            set
            {
                _expanded = value;
            }
        }

        public bool HasGroup => Count > 0;

        public void InvokeChange()
        {
            if (this.OnItemChange != null)
            {
                this.OnItemChange();
            }
        }

        private static int DefaultRandomizer(Item i)
        {
            return Generator.Range(0, i.Count);
        }

        public int IndexOfChild(string Name)
        {
            for (int i = 0; i < Count; i++)
            {
                if (@get(i).Name == Name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Name matches take priority over index matches. For "2", it first looks for a child named
        /// "2", and only then takes the child at index 2 if Count is above 2.
        /// </summary>
        public bool Find(string name, ref Item Found)
        {
            foreach (Item item in this)
            {
                if (item.Name == name)
                {
                    Found = item;
                    return true;
                }
            }
            int result;
            if (int.TryParse(name, out result))
            {
                if (result >= 0 && Count > result)
                {
                    Found = @get(result);
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Tries valid descendants not in AlreadySelected first, then all valid descendants.
        /// Returns this item itself when it has no valid descendants.
        /// </summary>
        public Item GetRandom(List<Item> AlreadySelected = null)
        {
            R_Available.Clear();
            RecursiveFindValid(this, AlreadySelected, R_Available);
            if (R_Available.Count == 0)
            {
                RecursiveFindValid(this, null, R_Available);
            }
            if (R_Available.Count == 0)
            {
                return this;
            }
            return R_Available[Generator.Range(0, R_Available.Count)];
        }

        /// <summary>
        /// Valid items are collected and not searched further, while invalid ones are descended
        /// into, so the children of a valid item are never considered. Valid items that match
        /// AlreadySelected through IsEqualTo are skipped and are not descended into either.
        /// </summary>
        public static void RecursiveFindValid(Item c, List<Item> AlreadySelected, List<Item> Found)
        {
            foreach (Item item in c)
            {
                if (item.IsValid)
                {
                    bool flag = false;
                    if (AlreadySelected != null)
                    {
                        for (int i = 0; i < AlreadySelected.Count; i++)
                        {
                            if (AlreadySelected[i].IsEqualTo(item))
                            {
                                flag = true;
                                break;
                            }
                        }
                    }
                    if (!flag)
                    {
                        Found.Add(item);
                    }
                }
                if (!item.IsValid)
                {
                    RecursiveFindValid(item, AlreadySelected, Found);
                }
            }
        }

        /// <summary>
        /// Writes "n" only for a non-empty name and "g" only when there are children. It then lets
        /// the subclass add its own fields to the same table.
        /// </summary>
        public IDictionary ToHash()
        {
            Hashtable hashtable = new Hashtable();
            if (!string.IsNullOrEmpty(Name))
            {
                hashtable.Add("n", Name);
            }
            if (Count > 0)
            {
                List<object> list = new List<object>();
                foreach (Item item in this)
                {
                    list.Add(item.ToHash());
                }
                hashtable.Add("g", list);
            }
            SaveToHash(hashtable);
            return hashtable;
        }

        /// <summary>
        /// Children are built and attached before LoadHash runs, so subclass loading sees the full
        /// child list.
        /// </summary>
        public static T FromHash<T>(IDictionary data) where T : Item, new()
        {
            T val = new T();
            if (data.Contains("n"))
            {
                val.Name = data["n"].ToString();
            }
            if (data.Contains("g"))
            {
                IList list = data["g"] as IList;
                for (int i = 0; i < list.Count; i++)
                {
                    val.Add(FromHash<T>(list[i] as IDictionary));
                }
            }
            val.LoadHash(data);
            return val;
        }

        public void Sub(Action action)
        {
            OnItemChange = (Action)Delegate.Combine(OnItemChange, action);
        }

        public void UnSub(Action action)
        {
            OnItemChange = (Action)Delegate.Remove(OnItemChange, action);
        }

        public static void DrawAfter(float X, float Y)
        { }

        /// <summary>
        /// Throws IndexOutOfRangeException before the first MoveNext and after the last child.
        /// </summary>
        public Item Current => @get(CurrentIndex);

        public bool MoveNext()
        {
            CurrentIndex++;
            return CurrentIndex < Container.Count;
        }

        void IDisposable.Dispose()
        { }

        public void Reset()
        {
            CurrentIndex = -1;
        }

        /// <summary>
        /// Returning the item itself means every enumeration of one item shares CurrentIndex, and
        /// starting a new one resets it.
        /// </summary>
        public Item GetEnumerator()
        {
            Reset();
            return this;
        }

        object IEnumerator.Current => Current;
        
        public int Count => Container.Count;

        public Item @get(int key)
        {
            if (key < 0 || key >= Container.Count)
            {
                throw new IndexOutOfRangeException();
            }
            return Container[key];
        }

        /// <summary>
        /// Replaces the child at key and gives the new item that OrderID.
        /// </summary>
        public void @set(int key, Item i)
        {
            if (key < 0 || key >= Container.Count)
            {
                throw new IndexOutOfRangeException();
            }
            i.OrderID = key;
            Container[key] = i;
        }

        public int IndexOf(Item i)
        {
            return Container.IndexOf(i);
        }

        /// <summary>
        /// Shifts the OrderID of every later child up by one before inserting. A negative index
        /// does nothing.
        /// </summary>
        public void Insert(int index, Item item)
        {
            if (index >= 0)
            {
                for (int i = index; i < Container.Count; i++)
                {
                    Container[i].OrderID++;
                }
                item.OrderID = index;
                item.parent = this;
                Container.Insert(index, item);
            }
        }

        public void Add(Item i)
        {
            i.OrderID = Container.Count;
            Container.Add(i);
            i.parent = this;
        }

        /// <summary>
        /// Lowers the OrderID of the removed child and of every later child by one before removal,
        /// so the remaining children end up numbered by their new positions.
        /// </summary>
        public void RemoveAt(int i)
        {
            if (i < 0 || i >= Container.Count)
            {
                throw new IndexOutOfRangeException();
            }
            for (int j = i; j < Container.Count; j++)
            {
                Container[j].OrderID--;
            }
            Container.RemoveAt(i);
        }

        public virtual bool IsValid => true;

        public virtual bool AllowExpansion => HasGroup;

        /// <summary>
        /// Compares by identity by default. GetRandom uses this to skip items that are already
        /// selected.
        /// </summary>
        public virtual bool IsEqualTo(Item i)
        {
            return i == this;
        }

        public virtual void SaveToHash(IDictionary hash)
        { }

        public virtual void LoadHash(IDictionary data)
        { }

        public virtual List<string> GetOptions()
        {
            return new List<string>();
        }

        public virtual void DoOption(int index)
        { }

        public virtual void DrawOptions(IEditorWindow window, float Indention, ref float X, ref float Y)
        { }
    }
}
