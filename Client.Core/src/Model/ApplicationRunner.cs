/*
 * Keeps one running copy of the application per mutex name. The first caller takes ownership of a
 * named mutex and returns. A later caller brings the windows of other processes with its name
 * forward, tries once more to take the mutex, and exits with code 1 if it is still held.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace Client.Core.Model
{
	public static class ApplicationRunner
	{
		private static Mutex? mutex;

		public static void RunSingleInstance(string name)
		{
			mutex = new Mutex(false, name);

			// A zero timeout makes WaitOne return at once; true means this process now owns the
			// mutex.
			if (mutex.WaitOne(TimeSpan.Zero, false))
				return;

			ActivateSingleInstance();
			RunSingleInstance(mutex);
		}

		private static void RunSingleInstance(Mutex mutex)
		{
			if (mutex.WaitOne(TimeSpan.Zero, false))
				return;

			ActivateSingleInstance();
			Environment.Exit(1);
		}

		private static void ActivateSingleInstance()
		{
			var currentProcess = System.Diagnostics.Process.GetCurrentProcess();

			var currentProcessTitle = currentProcess.MainWindowTitle;

			foreach (var process in System.Diagnostics.Process.GetProcessesByName(currentProcess.ProcessName))
			{
				if (process.Id == currentProcess.Id)
					continue;

				var windowHandle = process.MainWindowHandle;

				if (windowHandle != IntPtr.Zero)
				{
					WindowMethods.ShowWindowInternal(windowHandle);
					WindowMethods.SetForegroundWindow(windowHandle);
					continue;
				}

				windowHandle = WindowMethods.GetWindowHandle(process.Id, currentProcessTitle);
				WindowMethods.ShowWindowInternal(windowHandle);
			}
		}
	}
}
