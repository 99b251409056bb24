// Stand-in for the host framework's binary storage (Syrofen.Support.Storage). A storage file names
// a file on disk; a storage manager writes the write context's version and then lets each
// registered reader/writer write its data, or reads the version back and lets each reader/writer
// read in the same order. The file is created only when the manager writes, so a run that never
// writes leaves no file behind.
using System;
using System.Collections.Generic;
using System.IO;

namespace Syrofen.Support.Storage
{
    public interface IStorageFile
    {
        void Close();
    }

    /// <summary>A binary file on disk; its stream is opened only when the manager writes or reads.</summary>
    public abstract class BinaryStorageFileBase : IStorageFile
    {
        private readonly string m_fileName;
        private FileStream m_stream;

        protected BinaryStorageFileBase(string fileName)
        {
            m_fileName = fileName;
        }

        public void Close()
        {
            if (m_stream != null)
            {
                m_stream.Dispose();
                m_stream = null;
            }
        }

        internal Stream Open(FileMode mode, FileAccess access)
        {
            Close();
            m_stream = new FileStream(m_fileName, mode, access);
            return m_stream;
        }
    }

    public interface IStorageWriteContext
    {
    }

    /// <summary>A write context; its version heads the file.</summary>
    public class StorageWriteContext : IStorageWriteContext
    {
        public StorageWriteContext(int id, Version version, string description)
        {
            Version = version;
        }

        internal Version Version { get; private set; }
    }

    /// <summary>Writes its data to the storage and reads it back in the same order.</summary>
    public interface IStorageReaderWriter
    {
        void Write(BinaryWriter writer);

        void Read(BinaryReader reader);
    }

    public interface IStorageManager
    {
        void Register(IStorageReaderWriter readerWriter);

        void Write(IStorageWriteContext context);

        void Read();

        void Close();
    }

    public class StorageManagerBase : IStorageManager
    {
        private readonly BinaryStorageFileBase m_file;
        private readonly List<IStorageReaderWriter> m_readerWriters = new List<IStorageReaderWriter>();

        public StorageManagerBase(IStorageFile file)
        {
            m_file = (BinaryStorageFileBase)file;
        }

        public void Register(IStorageReaderWriter readerWriter)
        {
            m_readerWriters.Add(readerWriter);
        }

        /// <summary>Creates the file and writes the version and every reader/writer.</summary>
        public void Write(IStorageWriteContext context)
        {
            using (BinaryWriter writer = new BinaryWriter(m_file.Open(FileMode.Create, FileAccess.Write)))
            {
                writer.Write(((StorageWriteContext)context).Version.ToString());
                foreach (IStorageReaderWriter readerWriter in m_readerWriters)
                {
                    readerWriter.Write(writer);
                }
            }
        }

        /// <summary>Reads the version, then lets every reader/writer read.</summary>
        public void Read()
        {
            using (BinaryReader reader = new BinaryReader(m_file.Open(FileMode.Open, FileAccess.Read)))
            {
                reader.ReadString();
                foreach (IStorageReaderWriter readerWriter in m_readerWriters)
                {
                    readerWriter.Read(reader);
                }
            }
        }

        public void Close()
        {
            m_file.Close();
        }
    }
}
