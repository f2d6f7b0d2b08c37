using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage;

namespace Dalvidex.DalvidexUtils
{
    /// <summary>
    /// An ini file (config.ini, license.ini, app preferences): "key=value" lines, optionally
    /// under "[section]" headers; lines starting with ';' or '#' are comments. Keys before the
    /// first header have no section. Section and key names ignore case. The file is read from
    /// and saved to the storage folder the handler was made with (the package's install folder
    /// when none), keeping its other lines as they were.
    /// </summary>
    public class CDalvidexIniFileHandler
    {
        #region Fields

        private StorageFolder m_folder;
        private string m_strFileName;
        private List<string> m_lstLines;
        /// <summary>
        /// Section name ("" for keys without a section) to key to the index of its line.
        /// </summary>
        private Dictionary<string, Dictionary<string, int>> m_sections;

        #endregion Fields

        /// <summary>
        /// The file helper of the app whose settings these are: a handler made without a folder
        /// saves through it, into the app's writable storage.
        /// </summary>
        public Dalvidex.Interfaces.IDalvidexFileUtils FileUtils { get; set; }

        public CDalvidexIniFileHandler(StorageFolder Folder = null)
        {
            m_folder = Folder;
            m_lstLines = new List<string>();
            Index();
        }

        #region Loading and saving

        /// <summary>
        /// Reads FileName from the folder; throws when it does not exist.
        /// </summary>
        public async Task ParseFileAsync(string FileName)
        {
            StorageFolder folder = m_folder ?? Package.Current.InstalledLocation;
            StorageFile file = await folder.GetFileAsync(FileName);
            using (StreamReader reader = new StreamReader(await file.OpenStreamForReadAsync()))
            {
                if (!await LoadFile(FileName, reader))
                    throw new IOException(string.Format("Cannot read '{0}'.", FileName));
            }
        }

        /// <summary>
        /// Reads the whole text of Reader as the contents of FileName; false when it cannot be
        /// read.
        /// </summary>
        public async Task<bool> LoadFile(string FileName, StreamReader Reader)
        {
            string text;
            try
            {
                text = await Reader.ReadToEndAsync();
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexIniFileHandler::LoadFile '{0}' failed: {1}", FileName, e.Message);
                return false;
            }

            m_strFileName = FileName;
            m_lstLines = new List<string>(text.Replace("\r\n", "\n").Split('\n'));
            // The split leaves an empty last line when the text ends with a line break.
            if (m_lstLines.Count > 0 && m_lstLines[m_lstLines.Count - 1].Length == 0)
                m_lstLines.RemoveAt(m_lstLines.Count - 1);
            Index();
            return true;
        }

        /// <summary>
        /// Writes the lines back to the file the handler was loaded from, replacing it.
        /// </summary>
        public async Task SaveFile()
        {
            if (m_folder == null && FileUtils != null)
            {
                using (Stream output = await FileUtils.OpenStreamForWriteAsync(m_strFileName))
                using (StreamWriter writer = new StreamWriter(output))
                {
                    output.SetLength(0);
                    await writer.WriteAsync(GetText());
                }
                return;
            }

            StorageFolder folder = m_folder ?? Package.Current.InstalledLocation;
            StorageFile file = await folder.CreateFileAsync(m_strFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, GetText());
        }

        /// <summary>
        /// The file's text as SaveFile writes it.
        /// </summary>
        internal string GetText()
        {
            return string.Concat(m_lstLines.ConvertAll(l => l + "\r\n"));
        }

        #endregion Loading and saving

        #region Values

        public bool SectionExists(string Section)
        {
            return m_sections.ContainsKey(Section ?? string.Empty);
        }

        /// <summary>
        /// The value of a key without a section, or null.
        /// </summary>
        public string GetValue(string Key)
        {
            return GetValue(null, Key);
        }

        /// <summary>
        /// The value of Key in Section (null: keys without a section), or null when absent.
        /// </summary>
        public string GetValue(string Section, string Key)
        {
            Dictionary<string, int> keys;
            int nLine;
            if (!m_sections.TryGetValue(Section ?? string.Empty, out keys) || !keys.TryGetValue(Key, out nLine))
                return null;
            string line = m_lstLines[nLine];
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Sets a key without a section: its line is replaced, or a new line is added after the
        /// last key without a section (before the first section header).
        /// </summary>
        public void SetValue(string Key, string Value)
        {
            string line = Key + "=" + Value;
            Dictionary<string, int> keys = m_sections[string.Empty];
            int nLine;
            if (keys.TryGetValue(Key, out nLine))
                m_lstLines[nLine] = line;
            else
            {
                int nAt = 0;
                foreach (int n in keys.Values)
                    nAt = Math.Max(nAt, n + 1);
                m_lstLines.Insert(nAt, line);
            }
            Index();
        }

        #endregion Values

        /// <summary>
        /// Rebuilds m_sections from the lines. A repeated key keeps its last line.
        /// </summary>
        private void Index()
        {
            m_sections = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> current = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            m_sections[string.Empty] = current;

            for (int n = 0; n < m_lstLines.Count; n++)
            {
                string line = m_lstLines[n].Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;

                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    string section = line.Substring(1, line.Length - 2).Trim();
                    if (!m_sections.TryGetValue(section, out current))
                        m_sections[section] = current = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }

                int nEq = line.IndexOf('=');
                if (nEq > 0)
                    current[line.Substring(0, nEq).Trim()] = n;
            }
        }
    }
}
