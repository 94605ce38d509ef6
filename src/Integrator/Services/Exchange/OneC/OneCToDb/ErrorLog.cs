using System;
using System.IO;
using System.Text;

namespace Integrator.Services.Exchange.OneC.OneCToDb;

internal class ErrorLog : IDisposable
{
    private readonly Encoding _encoding;
    private readonly string _path;
    private StreamWriter? _writer;

    public ErrorLog(string path, Encoding encoding, string prefix = "")
    {
        _encoding = encoding;
        // Builds a sibling path with an .err extension, e.g. "data/orders.xml" with prefix "x_"
        // gives "data/x_orders.err".
        _path = Path.Combine(Path.GetDirectoryName(path) ?? String.Empty,
                             prefix + Path.GetFileNameWithoutExtension(path) + ".err");
    }

    public void Log(string error)
    {
        // The file is opened in append mode on the first call only, so no file is created unless
        // an error is logged.
        _writer ??= new StreamWriter(_path, true, _encoding);
        _writer.WriteLine(error);
    }

    public void Dispose()
    {
        _writer?.Dispose();
        // Clearing the writer lets a later Log call reopen the file and keep appending.
        _writer = null;
    }
}
