using System;
using System.IO;

namespace RALMEDEX.Utilities.Logging
{
    /// <summary>
    /// Appends messages to one text file. The file is started over when a message would take it
    /// past its size cap; a failed write goes to the error handler instead of the caller.
    /// </summary>
    public class TextLogger
    {
        private readonly string _path;
        private readonly Action<Exception> _onError;
        private readonly int _maxSizeBytes;
        private readonly object _writeLock = new object();

        public TextLogger(string path, Action<Exception> onError, int maxSizeBytes)
        {
            _path = path;
            _onError = onError;
            _maxSizeBytes = maxSizeBytes;
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
        }

        public void LogMessage(string message)
        {
            try
            {
                lock (_writeLock)
                {
                    var file = new FileInfo(_path);
                    bool startOver = file.Exists && file.Length + message.Length > _maxSizeBytes;
                    using (var writer = new StreamWriter(_path, !startOver))
                    {
                        writer.Write(message);
                    }
                }
            }
            catch (Exception ex)
            {
                _onError?.Invoke(ex);
            }
        }
    }
}
