/*
 * Opens an account web page by running xdg-open directly, but first rejects any link that is not
 * HTTPS on port 443 or that carries user info.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SoldeLin.Linux;

internal static class AccountBrowser
{
	internal static void Open(Uri uri)
	{
		if (uri is null || uri.Scheme != "https" || uri.Port != 443 || uri.UserInfo.Length != 0) throw new InvalidDataException("Недопустимая ссылка");
		ProcessStartInfo info = new("/usr/bin/xdg-open"); info.UseShellExecute = false; info.ArgumentList.Add(uri.AbsoluteUri);
		Process.Start(info)?.Dispose();
	}
}
