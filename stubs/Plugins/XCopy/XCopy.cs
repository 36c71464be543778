// Stand-in for the XCopy helper: copies a file in chunks on the calling thread, reporting
// progress (percent, UserState = source path), then completion with itself as sender, or the
// error.
using System;
using System.ComponentModel;
using System.IO;

public class XCopy
{
    private const int ChunkSize = 1 << 20;

    public string Source { get; private set; }

    private XCopy(string source, string destination)
    {
        Source = source;
    }

    /// <summary>nobuffering is an OS cache hint and changes nothing here.</summary>
    public static void Copy(string source, string destination, bool overwrite, bool nobuffering,
        EventHandler<ProgressChangedEventArgs> progressHandler, EventHandler completedHandler, Action<Exception> errorHandler)
    {
        var copy = new XCopy(source, destination);
        try
        {
            using (var input = File.OpenRead(source))
            using (var output = new FileStream(destination, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write))
            {
                var buffer = new byte[ChunkSize];
                long length = input.Length, done = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    done += read;
                    if (progressHandler != null)
                        progressHandler(copy, new ProgressChangedEventArgs((int)(done * 100 / length), source));
                }
            }
        }
        catch (Exception ex)
        {
            if (errorHandler != null)
                errorHandler(ex);
            return;
        }
        if (completedHandler != null)
            completedHandler(copy, EventArgs.Empty);
    }
}
