/*
 * Appends a timestamped line to a log file in a folder under local application data, creating the
 * folder on each call and discarding any failure.
 */
using System;
using System.IO;

namespace Pip.Util;

internal static class Logger
{
	public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Messages.bu());

	public static void AppendLog(string message)
	{
		try
		{
			Directory.CreateDirectory(Folder);
			File.AppendAllText(Path.Combine(Folder, Messages.bt()), $"{DateTime.Now.ToString(Messages.bU())}{Messages.bs()}{message}{Environment.NewLine}");
		}
		catch
		{
		}
	}
}
