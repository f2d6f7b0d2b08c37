using Dalvidex.Interfaces;
using Dalvidex.DalvidexUtils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
#pragma warning disable 1591, 0067

namespace Dalvidex.Runtime.Core
{
	/// <summary>
	/// Light data holder, to be used in non-interactive queries
	/// </summary>
	public class CDalvidexLightDataHolder : CDalvidexDataObjectBase, INotifyPropertyChanged
	{
		/// <summary>
		/// Data holder collection owning us
		/// </summary>
		protected IDalvidexDataHolderCollection m_owner;
		/// <summary>
		/// Key in parent's list, if used
		/// </summary>
		protected string m_strKey;
		/// <summary>
		/// Shortcut to access the file utilities interface
		/// </summary>
		protected IDalvidexFileUtils m_fileUtils;
		/// <summary>
		/// Data inside the object: this collection is threadsafe
		/// </summary>
		protected ConcurrentDictionary<string, object> m_data;
		/// <summary>
		/// We have a list of the properties that have been changed in the holder
		/// </summary>
		protected List<string> m_lstDirtyProps;

		/// <summary>
		/// Constructor for the non-interactive data holder
		/// </summary>
		/// <param name="Owner">Owner collection</param>
		/// <param name="Source">Source object for the data</param>
		/// <param name="Mask">Display visibility mask</param>
		public CDalvidexLightDataHolder(IDalvidexDataHolderCollection Owner, CDalvidexDataObject Source, int Mask):base(Owner)
		{
			// A null owner makes SaveData report success without writing anything. Dispose also
			// sets it to null.
			this.m_owner = Owner;

			// All three containers must exist before CopyData, which fills m_data and replaces
			// m_formulas. The dirty list starts empty, so a fresh copy has nothing to write back.
			m_data = new ConcurrentDictionary<string, object>();
			m_formulas = new Dictionary<string, CDalvidexEvalData>();
			m_lstDirtyProps = new List<string>();
			CopyData(Source, Mask);
		}

		/// <summary>
		/// Copy the data from the source object into the holder
		/// </summary>
		/// <param name="Source">Source object</param>
		/// <param name="Mask">Visibility mask</param>
		protected void CopyData(CDalvidexDataObject Source, int Mask)
		{
			// An empty key makes SaveData find the source by position in the owner instead of by
			// key.
			this.m_strKey = Source.GetObjectIdString();
			CDalvidexDataCollection coll = Source.OwnerCollection;
			int nPropCount = coll.PropertyCount;
			for (int i = 0; i < nPropCount; i++)
			{
				string strPropName = coll.PropertyName(i);
				int nVisibility = CNumberUtils.SafeToInt(coll.PropVisibility(strPropName));
				// Every property is copied unless it is a formula referencing "ext.[" or of type
				// "Z". Those are copied only when their visibility shares a bit with Mask.
				// Example: visibility 6 with mask 2 gives 6 & 2 = 2, so it is copied; with mask 1
				// it gives 0, so it is skipped.
				bool bCopy = true;
				if (coll.IsFormulaProperty(strPropName))
				{
					string strFormula = coll.FieldPropertyValue(strPropName, "formula");
					if (strFormula.Contains("ext.["))
						bCopy = ((nVisibility & Mask) != 0);
				}
				else
				{
					string strType = coll.PropType(strPropName);
					if (strType.Equals("Z", StringComparison.Ordinal))
						bCopy = ((nVisibility & Mask) != 0);
				}

				if (bCopy)
					this.m_data[strPropName] = Source[strPropName];
			}

			// Formulas are rebuilt from the collection definitions, bound to this holder, and
			// evaluated only after m_data has been filled above.
			if (m_coll.HasFormulas)
			{
				lock (m_formulaLocker)
				{
					// The dictionary is replaced inside the lock, so readers holding
					// m_formulaLocker never see a half-built set.
					this.m_formulas = new Dictionary<string, CDalvidexEvalData>();
					foreach (KeyValuePair<string, CDalvidexEvalData> pair in Source.Formulas)
					{
						var strName = pair.Key;
						var newFormula = new CDalvidexEvalData(m_coll.Formulas[strName], this);
						newFormula.Evaluate();
						m_formulas[strName] = newFormula;
					}
				}
			}

			this.m_binder = Source.Binder;
			this.m_fileUtils = Source.OwnerApp;
		}

		/// <summary>
		/// Indexer for getting and setting data
		/// </summary>
		/// <param name="FieldName">Returns the value stored in the field</param>
		/// <returns>Value contained in the specified field</returns>
		public override object this[string FieldName]
		{
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
			{
				// A field that was never copied or set returns null rather than throwing.
				m_data.TryGetValue(FieldName, out object vValue);
				return vValue;
			}
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
			{
				// Only fields written through this setter are marked dirty, and only those are
				// written back by SaveData. The Contains check keeps each name listed once.
				m_data[FieldName] = value;
				if (!m_lstDirtyProps.Contains(FieldName))
					m_lstDirtyProps.Add(FieldName);
			}
		}
		/// <summary>
		/// Get the key (where in the list we live) of this object
		/// </summary>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public override string GetObjectIdString()
		{
			return m_strKey;
		}
		/// <summary>
		/// Convert a value to its string representation for saving (for example in a setting file)
		/// </summary>
		/// <param name="Value">Value to convert</param>
		/// <param name="ForceNulls">Force nulls to "Z" strings</param>
		/// <returns>String representation of the value</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public override string DevelopObjectValue(object Value, bool ForceNulls = true)
		{
			return m_owner.DevelopObjectValue(Value, ForceNulls);
		}
		/// <summary>
		/// Allow formulas. To be implemented by non-abstract classes
		/// </summary>
		/// <param name="FieldName">Field name for the formula</param>
		/// <param name="Previous">If true, return the value at the last snapshot</param>
		/// <returns>Value of the formula</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override object GetFormulaProperty(string FieldName, bool Previous)
		{
			// Formulas read the holder's own copy, so they see edits that have not been saved yet.
			return this[FieldName];
		}

		/// <summary>
		/// Returns is primary key as string
		/// </summary>
		/// <param name="Develop">Develop (convert them in a string) the values</param>
		/// <returns>Value of table primary key</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public override string GetObjectIdString(bool Develop)
		{
			// The Develop flag has no effect here; the stored key is returned as is.
			return GetObjectIdString();
		}
		/// <summary>
		/// Returns the value for specified property (column) name
		/// </summary>
		/// <param name="FieldName">The property  (column) name to get value</param>
		/// <returns>Value of specified property</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public override object GetPropertyValue(string FieldName)
		{
			return this[FieldName];
		}
		/// <summary>
		/// (PRIVATE) Returns the DalvidexWinApp object
		/// </summary>
		public override IDalvidexFileUtils FileUtils
		{
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
			{
				return m_fileUtils;
			}
		}
		/// <summary>
		/// Returns a contents collection for sub-items of this
		/// </summary>
		/// <param name="ContentsName">Name of contents collection</param>
		/// <returns>Collection object, or null</returns>
		public override CDalvidexDataCollection Contents(string ContentsName)
		{
			// A light holder carries no sub-collections.
			return null;
		}
		/// <summary>
		/// Save the data that we own!
		/// </summary>
		/// <returns>True if successful</returns>
		public override bool SaveData()
		{
			// With no owner there is nothing to write back, and this counts as success.
			if (m_owner == null)
				return true;

			CDalvidexDataCollection coll = GetOwnerCollection();                       // Get collection
			CDalvidexDataObject source = null;                                         // We'll need a reference to source

			// Owners that are neither kind of collection resolve to null here, so the save is
			// reported as done.
			if (coll == null)
				return true;

			// An element without a key is located by its index in the owner. If it is not found,
			// the save is also reported as done.
			if (CStringUtils.IsEmptyString(m_strKey))                               // IF we're a value array element...
			{
				int nIndex = m_owner.ObjectIndex(this);                            // Then, determine our index position...
				if (nIndex < 0)                                                    // If we don't have one...
					return true;                                                   // Then, just pretend we saved
				source = coll[nIndex];                                              // Fetch one
			}
			else                                                                    // ELSE - It's a collection
				source = coll[m_strKey];                                              // Fetch by key

			// A key or index that no longer resolves in the source collection is the only case
			// that returns false.
			if (source == null)                                                     // Didn't find it?? OOPS!!
				return false;

			// Only dirty fields are copied back. The dirty list is cleared only after a successful
			// save, so a failed save keeps them for the next attempt.
			CopyDataBack(source);
			bool bSaved = source.Save();                                            // Save our data back
			if (bSaved)                                                             // If saved successfully...
				m_lstDirtyProps.Clear();                                            // then, we clear the list of changed properties

			return bSaved;
		}

		/// <summary>
		/// Copy only the changed values from the holder, back to its owner
		/// </summary>
		/// <param name="Target">Target object to copy the values back into</param>
		private void CopyDataBack(CDalvidexDataObject Target)
		{
			foreach (string propName in m_lstDirtyProps)
			{
				if (m_data.ContainsKey(propName))
					Target[propName] = m_data[propName];
			}
		}

		/// <summary>
		/// Return our holder's owner collection: Works only for collection-owned objetcs. For object-owned contents-collections, returns null
		/// </summary>
		/// <returns></returns>
		private CDalvidexDataCollection GetOwnerCollection()
		{
			// A light collection resolves to its Source data collection, so saves go to the
			// underlying records.
			if (m_owner is CDalvidexDataCollection)
				return m_owner as CDalvidexDataCollection;
			else if (m_owner is CDalvidexLightDataCollection)
				return (m_owner as CDalvidexLightDataCollection).Source;

			return null;
		}

		/// <summary>
		/// Return a string representation of this object, including its key
		/// </summary>
		/// <returns>String representation of this object</returns>
		public override string ToString()
		{
			var strOut = String.Format("{0} -> {1}", base.ToString(), Key);
			return strOut;
		}

		/// <summary>
		/// Fired when a property on this object changes
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Called when our picker selects a different value
		/// </summary>
		public override void SelectionChanged()
		{
			try
			{
				// Raising "Binder" refreshes anything bound to that property. Handler exceptions
				// are logged and not rethrown.
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Binder"));
			}
			catch (Exception ex)
			{
				LoggerManager.DebugLog(GetType(), "DalvidexLightDataHolder::SelectionChanged failed: " + ex.Message);
			}
		}

		protected override void Dispose(bool disposing)
		{
			// After this the owner is null, so a later SaveData returns true without writing
			// anything.
			base.Dispose(disposing);
			m_data.Clear();
			m_fileUtils = null;
			m_lstCachedAttributes.Clear();
			m_lstDirtyProps.Clear();
			m_owner = null;
		}
	}
}
