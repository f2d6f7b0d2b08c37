/*
 * Defines the core runtime contracts: data holders, which are records read and written by field
 * name, and their collections, which are browsed with a cursor both synchronously and
 * asynchronously. It also covers the scripting host, event handling and linked-collection
 * interfaces, plus the shared enums and delegates. A holder reaches its collection through Owner,
 * and a collection reaches its owning holder through OwnerObject, so holders and collections can
 * be walked in both directions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalvidex.Runtime.Scripting;

namespace Dalvidex.Runtime.Core
{
    /// <summary>
    /// Numbering starts at 1, so default(DalvidexLanguageType), which is 0, matches no member.
    /// </summary>
    public enum DalvidexLanguageType:int
    {
        VbScript = 1, Javascript = 2
    }

    /// <summary>
    /// Starts at 1, so default(ActionNodeType), which is 0, matches neither member.
    /// </summary>
    public enum ActionNodeType : int
    {
        NODETYPE_INSERT = 1,
        NODETYPE_DELETE = 2
    };

    /// <summary>
    /// Implicit values: Top 0, Left 1, Bottom 2, Right 3. Top is the default.
    /// </summary>
    public enum FixedGroupOrientation : int
    {
        Top = 0,
        Left,
        Bottom,
        Right
    }

    /// <summary>
    /// MOVE_PTR_FIRST is 1 and the rest follow as 2, 3 and 4, so a zero value matches no move.
    /// </summary>
    public enum MovePtrType : int
    {
        MOVE_PTR_FIRST = 1,
        MOVE_PTR_LAST,
        MOVE_PTR_NEXT,
        MOVE_PTR_PREV
    };

    public enum FieldSortType : int
    {
        SortNone = 0,
        SortAscending,
        SortDescending
    }

    /// <summary>
    /// DEFAULT is -1, so default(CursorPlace) is SERVER (0), not DEFAULT.
    /// </summary>
    public enum CursorPlace : int
    {
        SERVER = 0,
        CLIENT = 1,
        DEFAULT = -1
    }

    /// <summary>
    /// There are no explicit values, so ScriptCodeRunning is 0 and is the default state.
    /// </summary>
    public enum EngineDebugState
    {
        ScriptCodeRunning,
        ScriptCodeBreak,
        DalvidexCodeRunning,
        DalvidexCodeBreak,
        Running
    }

    public struct XmlFileInfo
    {
        public string Filename;
        public string Encoding;
    };

    /// <summary>
    /// There is no access modifier, so this struct is internal. Both flags start false in a default
    /// instance.
    /// </summary>
    struct DalvidexFileInfo
    {
        public string FileName;
        public string FileHash;
        public bool IsChecked;
        public bool IsValid;
    };

    public delegate void JobFinished();
    public delegate void ObjectLoaded(IDalvidexDataHolder Item);
    public delegate void ContentChangedDelegate();

    /// <summary>
    /// Asynchronous loader that receives the current item and a non-generic IList to fill, and
    /// reports success as a bool.
    /// </summary>
    public delegate Task<bool> DoLoadJob(CDalvidexDataObject CurrentItem, System.Collections.IList TargetList);

    /// <summary>
    /// The Guid attribute fixes the COM identity of this interface. Changing the string changes the
    /// identity COM clients see.
    /// </summary>
    [System.Runtime.InteropServices.Guid("9D595C3B-1CF8-41f6-890D-9FD7DEAA8E70")]
    public interface ICASDataApp
    {
        string ApplicationName { get; set; }
    }

    public interface IDalvidexDataHolderCollection : IEnumerable<IDalvidexDataHolder>
    {
        /// <summary>
        /// Items can be looked up by string key or by integer position.
        /// </summary>
        IDalvidexDataHolder this[string Key] { get; }
        IDalvidexDataHolder this[int Index] { get; }
        IDalvidexDataHolder OwnerObject { get; set; }
        bool LoadAll();
        long CountProp { get; }
        bool Full { get; set; }
        bool ManualLoad { get; set; }
        bool Clear();
        bool StartBrowse();
        bool StartBrowse(bool CountRecords);
        bool IsBrowsing { get; }
        bool EndBrowse();
        IDalvidexDataHolder CurrentItem { get; }
        long BrowseLengthProp { get; }
        bool MoveFirst();
        bool MoveNext();
        bool MoveLast();
        bool MovePrevious();
        bool MoveTo(int Index);
        /// <summary>
        /// ForceNulls defaults to true when the caller omits it.
        /// </summary>
        string DevelopObjectValue(Object Value, bool ForceNulls=true);
        string NodePropertyValue(string NodeName, string ItemName, string AttrName);
        string FieldPropertyValue(string FieldName, string AttrName);
        string PrepareSqlString(string Sentence, bool ChkGroup, bool Prefiltered);
        bool FieldExists(string FieldName);
        string PropertyTitle(string FieldName);
        string Name { get; }
        bool IsCached { get; }
        bool IsEof { get; }
        CDalvidexViewLayout ViewLayout { get; }
        string CollPropertyValue(string AttrName);
        /// <summary>
        /// Asynchronous counterparts of StartBrowse, MoveNext and CurrentItem.
        /// </summary>
        Task<bool> StartBrowseAsync();
        Task<bool> MoveNextAsync();
        Task<IDalvidexDataHolder> GetCurrentItemAsync();
        /// <summary>
        /// A collection's formulas map names to CFormulaParser, while a holder's Formulas map names
        /// to CDalvidexEvalData. The two are different types.
        /// </summary>
        Dictionary<string, CFormulaParser> Formulas { get; }
        bool HasFormulas { get; }
        string PropType(string FieldName);
        System.Collections.Generic.IDictionary<string, List<string>> DynamicAttributes { get; }
        int ObjectIndex(IDalvidexDataHolder Item);
        bool ModelChanged { get; set; }
    }

    public interface IDalvidexDataHolder
    {
        Dictionary<string, string> GetCache();
        string Key { get; }
        Object this[string FieldName] { get; set; }
        string GetRawStringField(string FieldName);
        string GetObjectIdString();
        string ReplaceFieldValueMacros(string Sentence, string Prefix, bool SuppressQuotes =false);
        bool FieldExists(string FieldName);
        string FieldPropertyValue(string FieldName, string AttrName);
        /// <summary>
        /// Overload that adds control over evaluation and quote suppression. The shorter overload
        /// leaves both choices to the implementation.
        /// </summary>
        string FieldPropertyValue(string FieldName, string AttrName, bool Evaluate, bool SupressQuotes);
        string NodePropertyValue(string NodeName, string ItemName, string AttrName);
        string PropertyTitle(string FieldName);
        string PrepareSqlString(string Sentence);
        Dictionary<string, CDalvidexEvalData> Formulas { get; }
        CDalvidexUiAttrBinder Binder { get; set; }
        Dalvidex.Interfaces.IDalvidexFileUtils FileUtils { get; }
        IDalvidexDataHolderCollection Owner { get; }
        CDalvidexDataCollection Contents(string ContentsName);
        void SelectionChanged();
        bool SaveData();
    }

    public interface IDalvidexScriptingHost
    {
        CDalvidexApplication AppData { get; }
        CDalvidexDataObject This { get; }
        CDalvidexDataCollection ThisDataColl { get; }
        CDalvidexDataObject User { get; }
        void DalvidexMain();
    }

    public interface IDalvidexEventHandler
    {
        bool BindEvent(string PropName, string EventName, CDalvidexEventBinding Binding);
        void HandleEvent(string PropName, string EventName, CDalvidexEventArgsBase Args);
    }

    public interface IDalvidexLinkedUpCollection
    {
        void PropagateRemoveLinkedItem(IDalvidexDataHolder item);
        void PropagateClear();
    }

    public interface IBinderContentControl
    {
        bool IsLocked { get; }
    }

}
