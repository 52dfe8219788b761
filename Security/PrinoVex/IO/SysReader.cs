/*
 * Gives read-only, random access to one file on disk. Open must be called before anything else;
 * until it succeeds, GetLength reports 0 and Read refuses every request. Reads from several
 * threads share one FileStream and are serialised by locking on it. Dispose releases the stream
 * and returns the reader to its unopened state.
 */
using System;
using System.IO;

namespace PrinoVex.IO
{
    /// <summary>
    /// A file opened for reading at any offset.
    /// </summary>
    public class SysReader : IDisposable
    {
        private FileStream _fileStream = null;

        public SysReader(string filePath)
        {
            Name = filePath;
        }

        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// A failure to open is swallowed and reported as false, leaving the stream null, so
        /// callers must check the result.
        /// </summary>
        public bool Open()
        {
            bool returnValue = false;
            try
            {
                // FileShare.ReadWrite lets the file stay open for reading while another process
                // has it open for writing.
                _fileStream = new FileStream(Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                returnValue = true;
            }
            catch (Exception)
            {
                _fileStream = null;
            }
            return returnValue;
        }

        public long GetLength()
        {
            return _fileStream == null ? 0 : _fileStream.Length;
        }

        /// <summary>
        /// Reads up to size bytes at offset; the buffer holds only the bytes that were there.
        /// </summary>
        public bool Read(out byte[] dataBuffer, long offset, int size)
        {
            dataBuffer = null;
            // A request starting at or past the end, or with a negative offset or size, returns
            // false with a null buffer. A size of 0 at a valid offset returns true with an empty
            // buffer.
            if (_fileStream == null || offset < 0 || size < 0 || offset >= _fileStream.Length)
                return false;

            // Seek and Read are two steps on the shared stream; the lock keeps another thread from
            // moving the position between them.
            lock (_fileStream)
            {
                byte[] buffer = new byte[size];
                int totalRead = 0;
                _fileStream.Seek(offset, SeekOrigin.Begin);
                // FileStream.Read may return fewer bytes than asked, so reading repeats until the
                // buffer is full or the file ends.
                while (totalRead < size)
                {
                    int read = _fileStream.Read(buffer, totalRead, size - totalRead);
                    if (read <= 0)
                        break;
                    totalRead += read;
                }
                // A read that runs into the end of the file returns only what was there. For
                // example, size 1024 at offset 1000 of a 1500-byte file yields 500 bytes and still
                // returns true.
                if (totalRead < size)
                    Array.Resize(ref buffer, totalRead);
                dataBuffer = buffer;
            }
            return true;
        }

        public void Dispose()
        {
            if (_fileStream != null)
            {
                _fileStream.Dispose();
                _fileStream = null;
            }
        }
    }
}
