/*
 * Runs as a Windows service that calls the ValleNo launcher with this product's manifest path,
 * runtime path and URLs, both on a timer and on custom command 129. The timer first fires 100 ms
 * after start. Once an interval file exists, its value in minutes becomes a repeating period. A
 * request that arrives while a launch is running is folded into that run instead of running in
 * parallel, and an update failure ends the whole process with exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Timers;
using EvtaRia.Shared.Launcher;
using ValleNo.AppLauncher.Service;
using ValleNo.AppUpdater;

namespace EvtaRia.Service.Launcher
{
	public class EvtaRiaService : ServiceBase
	{
		private const string SERVICE_NAME = "EvtaRia";

		/// <summary>
		/// Same source name the installer creates through Logging.MakeEventLog.
		/// </summary>
		private const string SOURCE_NAME = "EvtaRia.Service";

		/// <summary>
		/// Set while a launch loop runs; a caller that finds it set only raises _runProcedure,
		/// asking the running loop to go round once more.
		/// </summary>
		private bool _procedureIsRunning;

		private bool _runProcedure;

		private readonly object _procedureLock = new object();

		private System.Timers.Timer _timer;

		private System.ComponentModel.IContainer components;

		public EvtaRiaService()
		{
			InitializeComponent();
			// Assigned after InitializeComponent so it replaces the placeholder "Service1" set
			// there.
			ServiceName = SERVICE_NAME;
			EventLog.Source = SOURCE_NAME;
			EventLog.Log = Logging.LogName;
			_timer = new System.Timers.Timer(100);
			_timer.Elapsed += Timer_Elapsed;
			_timer.AutoReset = false;
		}

		private void Timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// An interval of 100 means no interval from the file has been applied yet.
			if (_timer.Interval == 100.0)
			{
				_timer.Stop();
			}
			RunProcedure();
			// With AutoReset false the timer is disabled after firing, so it is restarted here;
			// without an interval file, the next run comes about 100 ms after this one ends.
			if (!_timer.Enabled)
			{
				_timer.Start();
			}
		}

		private void RunProcedure()
		{
			lock (_procedureLock)
			{
				if (_procedureIsRunning)
				{
					_runProcedure = true;
					return;
				}
				_procedureIsRunning = true;
			}
			try
			{
				_runProcedure = true;
				// Loops again if another caller set the flag during a launch, so overlapping
				// requests cost at most one extra launch each time round.
				while (_runProcedure)
				{
					_runProcedure = false;
					ValleNo.AppLauncher.Service.Launcher.Launch<Manifest>(LauncherConstants.ServiceManifestPath, LauncherConstants.ServiceRuntimePath, LauncherConstants.ManifestUrl, LauncherConstants.UpdateUrl, EventLog);
				}
				if (File.Exists(LauncherConstants.ServiceIntervalPath))
				{
					int result;
					if (int.TryParse(File.ReadAllText(LauncherConstants.ServiceIntervalPath), out result))
					{
						// Converts minutes to milliseconds: a file containing 30 gives 30 * 60 *
						// 1000 = 1,800,000 ms.
						_timer.Interval = result * 60 * 1000;
					}
					// Set even when parsing fails, which leaves the 100 ms interval repeating.
					_timer.AutoReset = true;
				}
			}
			catch (AppUpdateFailedException ex)
			{
				Logging.LogException(Assembly.GetCallingAssembly().FullName, ex, EventLog);
				Environment.Exit(1);
			}
			catch (AggregateException ex)
			{
				Logging.LogException(Assembly.GetCallingAssembly().FullName, ex, EventLog);
				// Only an update failure as the first inner exception ends the process; other
				// aggregated errors are just logged.
				if (ex.InnerException is AppUpdateFailedException)
				{
					Environment.Exit(1);
				}
			}
			catch (Exception ex)
			{
				Logging.LogException(Assembly.GetCallingAssembly().FullName, ex, EventLog);
			}
			finally
			{
				_procedureIsRunning = false;
			}
		}

		protected override void OnStart(string[] args)
		{
			_timer.Start();
		}

		protected override void OnStop()
		{
			_timer.Stop();
		}

		protected override void OnCustomCommand(int command)
		{
			// Codes 128 to 255 are for application use; 129 starts a launch right away on the
			// control thread, outside the timer.
			if (command == 129)
			{
				RunProcedure();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			ServiceName = "Service1";
		}
	}
}
