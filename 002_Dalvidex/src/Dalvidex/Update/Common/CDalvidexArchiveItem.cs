/*
 * Models one archive entry, built from explicit values, from a wrapped ZipArchiveEntry, or by
 * parsing a binary header through Read. The header is a zero-terminated name of up to 256 bytes,
 * then the uncompressed and compressed sizes as Int64 and the method as Int32. EntrySize records
 * how many header bytes were consumed.
 */
using System;
using System.IO;
using System.IO.Compression;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Update.Common
{
    public class CDalvidexArchiveItem
    {
        private String m_strFilename = null;
        private Int64 m_nSize = 0;
        private FileCompressionMethods m_method;
        private CDalvidexCompressedArchiveHeader m_owner = null;
        private Int64 m_nCompressedSize = 0;
        private Int64 m_nEntrySize = 0;
        private ZipArchiveEntry m_zipArchiveEntry = null;

        public CDalvidexArchiveItem(CDalvidexCompressedArchiveHeader Archive, String Name, Int64 Size, FileCompressionMethods Method)
        {
            m_owner = Archive;
            m_strFilename = Name;
            m_nSize = Size;
            m_method = Method;
        }
        /// <summary>
        /// Only the name comes from the zip entry; Size, Method and CompressedSize keep their
        /// defaults until set.
        /// </summary>
        public CDalvidexArchiveItem(CDalvidexCompressedArchiveHeader Owner, ZipArchiveEntry Source)
        {
            m_owner = Owner;
            m_zipArchiveEntry = Source;
        }
        public CDalvidexArchiveItem(CDalvidexCompressedArchiveHeader Owner, BinaryReader Source)
        {
            m_owner = Owner;
            // Read returns -1 on an overlong name or a negative size, so a failed parse throws
            // instead of leaving a partly filled item.
            if (-1 == (m_nEntrySize = Read(Source)))
                throw new Exception("Error leyendo los datos del fichero comprimido");
        }
        public ZipArchiveEntry ZipArchiveEntry { get { return m_zipArchiveEntry; } }
        public String Filename 
        { 
            get 
            { 
                // While a zip entry is attached, its name wins and a value given to the setter is
                // not returned.
                if (null != m_zipArchiveEntry) 
                    return m_zipArchiveEntry.Name; 
                return m_strFilename;
            }
            set => m_strFilename = value;
        }
        public Boolean IsZip { get { return null != m_zipArchiveEntry; } }
        public Int64 Size
        {
          get => m_nSize;
          set => m_nSize = value;
        }
        public FileCompressionMethods Method
        {
          get => m_method;
          set => m_method = value;
        }
        public Int64 CompressedSize
        {
          get => m_nCompressedSize;
          set => m_nCompressedSize = value;
        }
        public Int64 EntrySize
        {
          get => m_nEntrySize;
        }

        public Int64 Read(BinaryReader Source)
        {
            int nIndex = 0;
            Byte[] pNameBytes = new Byte[256];
            Int64 nSize = 0;
            Byte b;

            do
            {
                b = Source.ReadByte();
                nSize++;
                // The check runs after the byte is consumed, so a name with no zero in its first
                // 256 bytes fails on reading the 257th.
                if (nIndex >= pNameBytes.Length)
                    return -1;
                pNameBytes[nIndex++] = b;
            } while (0 != b);
            m_strFilename = CStringUtils.ReadFromBytes(pNameBytes);
            m_nSize = Source.ReadInt64();
            // The count covers the name with its terminator plus 8 + 8 + 4; for the name "a.bin"
            // that is 6 + 20 = 26.
            nSize += 8;
            m_nCompressedSize = Source.ReadInt64();
            nSize += 8;
            m_method = (FileCompressionMethods)Source.ReadInt32();
            nSize += 4;
            if (m_nSize < 0 || m_nCompressedSize < 0)
                return -1;
            return nSize;
        }
    };
}
