/*
 * Writes error lines to a .err file beside a given path. The append-mode writer is created only on
 * the first Log call and is closed on Dispose.
 */
using System;
using System.IO;
using System.Text;

namespace Integrator.Services.Exchange
{
	public class ErrorLog : IErrorLog, IDisposable
	{
		private readonly Encoding _encoding;
		private readonly string _path;
		private StreamWriter _writer;

		public ErrorLog(string path, Encoding encoding, string prefix = "")
		{
			_encoding = encoding;
			// For "dir/goods.txt" with prefix "x_", the log is "dir/x_goods.err".
			_path = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, prefix + Path.GetFileNameWithoutExtension(path) + ".err");
		}

		public void Log(string error)
		{
			if (_writer == null)
				_writer = new StreamWriter(_path, true, _encoding);
			_writer.WriteLine(error);
		}

		public void Dispose()
		{
			_writer?.Dispose();
			_writer = null;
		}
	}
}
