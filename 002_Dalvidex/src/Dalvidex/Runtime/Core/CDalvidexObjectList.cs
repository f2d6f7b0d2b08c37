using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#pragma warning disable 1591, 0067

namespace Dalvidex.Runtime.Core
{
	/// <summary>
	/// Enumeration yields KeyValuePair&lt;string, object&gt; items straight from the inner
	/// dictionary.
	/// </summary>
	public class CDalvidexObjectList : IEnumerable, IDisposable
	{
		private Dictionary<string, object> m_lstInnerList;

		public delegate object ProcessNullValue(string Key);
		/// <summary>
		/// Override to process the value of a key when the key is missing in the list
		/// </summary>
		public ProcessNullValue OnProcessNullValue;

		public delegate void ValueSetEvent(string Key, object Value);
		/// <summary>
		/// Override to process the setting of a value when it gets set
		/// </summary>
		public ValueSetEvent OnValueSet;

		/// <summary>
		/// Create a new object list
		/// </summary>
		public CDalvidexObjectList()
		{
			m_lstInnerList = new Dictionary<string, object>();
		}

		/// <summary>
		/// Return a value stored in the collection
		/// </summary>
		/// <param name="Key">Value's key</param>
		/// <returns>Value stored</returns>
		public object this[string Key]
		{
			get
			{
				// For a missing key, OnProcessNullValue supplies the value if it is set, otherwise
				// null is returned. The supplied value is not stored.
				if (m_lstInnerList.ContainsKey(Key))
					return m_lstInnerList[Key];
				else if (OnProcessNullValue == null)
					return null;
				else return OnProcessNullValue(Key);
			}

			set
			{
				// Assigning null removes the key instead of storing null. OnValueSet still fires,
				// with a null value.
				if (value == null)
					m_lstInnerList.Remove(Key);
				else
					m_lstInnerList[Key] = value;
				if (OnValueSet != null)
					OnValueSet(Key, value);
			}
		}

		/// <summary>
		/// Indexer for getting and setting items by their position in the list (0-based index)
		/// </summary>
		/// <param name="Item">Index in the list</param>
		/// <returns>Object at the index</returns>
		public object this[int Item]
		{
			get
			{
				// Position follows dictionary enumeration order, and each access walks the
				// entries. Example: with Count 3, index 3 returns null, and a negative index never
				// matches, so it also returns null.
				if (Item >= m_lstInnerList.Count)
					return null;
				else
				{
					int index = 0;
					foreach (KeyValuePair<string, object> key in m_lstInnerList)
					{
						if (index == Item)
							return key.Value;
						index++;
					}
					return null;
				}
			}

			set
			{
				// An out-of-range index changes nothing and raises no event. Unlike the key
				// setter, null is stored here rather than removed.
				int index = 0;
				foreach (KeyValuePair<string, object> key in m_lstInnerList)
				{
					if (index == Item)
					{
						m_lstInnerList[key.Key] = value;
						if (OnValueSet != null)
							OnValueSet(key.Key, value);
						// The loop stops right after the write, so enumeration does not continue
						// past the change.
						break;
					}
					index++;
				}
			}
		}

		/// <summary>
		/// Returns the number of items in the collection
		/// </summary>
		public int Count
		{
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
			{
				return m_lstInnerList.Count;
			}
		}

		/// <summary>
		/// Try to get a value from the object list
		/// </summary>
		/// <param name="Key">Key (name) of value</param>
		/// <param name="Value">Value, if found</param>
		/// <returns>True if found</returns>
		public bool TryGetValue(string Key, out object Value)
		{
			// OnProcessNullValue is not consulted here.
			return m_lstInnerList.TryGetValue(Key, out Value);
		}

		/// <summary>
		/// Remove a Key and its value from our list
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Remove(string Key)
		{
			// Unlike assigning null through the indexer, this does not raise OnValueSet.
			m_lstInnerList.Remove(Key);
		}

		/// <summary>
		/// True if we contain the specified key
		/// </summary>
		/// <param name="Key">Key to look for</param>
		/// <returns>True if the key is stored in the list</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool ContainsKey(string Key)
		{
			return m_lstInnerList.ContainsKey(Key);
		}

		/// <summary>
		/// Remove all entries from the list
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Clear()
		{
			m_lstInnerList.Clear();
		}

		/// <summary>
		/// Return an IEnumerator object for iterating
		/// </summary>
		/// <returns>IEnumerator over the dictionary</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public IEnumerator GetEnumerator()
		{
			return m_lstInnerList.GetEnumerator();
		}

		/// <summary>
		/// Clean up the object
		/// </summary>
		public void Dispose()
		{
			// Handlers are dropped first, so clearing triggers no callbacks.
			OnProcessNullValue = null;
			OnValueSet = null;
			this.Clear();
		}

	}
}
