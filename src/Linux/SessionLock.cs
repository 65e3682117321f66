/*
 * Locks the active graphical session on seat0 through loginctl, but only for an ordinary effective
 * user who owns that session. TryLock asks for the active session, then checks its name, owner,
 * active state and type before issuing the lock. Each query goes through Run, and any I/O,
 * process-start or state failure ends in false rather than an exception.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
namespace SoldeLin.Linux;
// Locks only the exact local graphical session; never signals, locks globally, or manages credentials.
internal static class SessionLock
{
	[DllImport("libc", EntryPoint = "geteuid")] private static extern uint geteuid();
	/// <summary>
	/// Starts loginctl directly without a shell, with each argument passed separately, and waits at
	/// most 2000 ms, killing it on timeout; a timeout or nonzero exit becomes an IOException,
	/// otherwise the trimmed standard output is returned.
	/// </summary>
	private static string Run(params string[] args)
	{
		using var process = new Process { StartInfo = new("/usr/bin/loginctl") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
		foreach (string argument in args) process.StartInfo.ArgumentList.Add(argument);process.Start();
		if (!process.WaitForExit(2000)) { process.Kill(); throw new IOException("Служба блокировки не ответила."); }
		if (process.ExitCode != 0) throw new IOException("Не удалось заблокировать сеанс.");return process.StandardOutput.ReadToEnd().Trim();
	}
	internal static bool TryLock()
	{
		try
		{
			uint user = geteuid(); if(!DesktopUser.IsOrdinary(user))return false;
			// No lock is attempted while ConsoleCapture is installed and its current scene has a
			// nonzero generation.
			if(ConsoleCapture.Installed&&ConsoleCapture.CurrentScene().Generation!=0)return false;
			string session = Run("show-seat", "seat0", "--property=ActiveSession", "--value");
			// The session name becomes a loginctl argument, so only 1 to 32 letters, digits,
			// underscores or hyphens pass.
			if (!Regex.IsMatch(session, "^[A-Za-z0-9_-]{1,32}$")) return false;
			// The owner is compared as decimal uid text, e.g. uid 1000 must read back as "1000".
			if (Run("show-session", session, "--property=User", "--value") != user.ToString()
			 || Run("show-session", session, "--property=Active", "--value") != "yes") return false;
			string type = Run("show-session", session, "--property=Type", "--value");
			if (type != "x11" && type != "wayland") return false;
			Run("lock-session", session);return true;
		}
		catch (Exception exception) when (exception is IOException or Win32Exception or InvalidOperationException) { return false; }
	}
}
