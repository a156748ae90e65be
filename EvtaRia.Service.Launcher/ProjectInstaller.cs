/*
 * Registers the service named "EvtaRia" under the LocalService account when the install tool picks
 * up this RunInstaller class. Constructing it also creates the "EvtaRia.Service" event log source.
 * After the install commits, it runs sc so the service control manager restarts the service after
 * a failure. It throws if sc reports a non-zero exit code.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;
using EvtaRia.Shared.Launcher;

namespace EvtaRia.Service.Launcher
{
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private IContainer components;

		private ServiceProcessInstaller serviceProcessInstaller1;

		private ServiceInstaller serviceInstaller1;

		public ProjectInstaller()
		{
			InitializeComponent();
			Logging.MakeEventLog("EvtaRia.Service");
		}

		protected override void OnCommitted(IDictionary savedState)
		{
			base.OnCommitted(savedState);
			// Runs after commit because sc failure acts on a service that must already be
			// registered.
			SetRecoveryOptions();
		}

		private void SetRecoveryOptions()
		{
			int exitCode;
			using (Process process = new Process())
			{
				ProcessStartInfo processStartInfo = new ProcessStartInfo();
				processStartInfo.FileName = "sc";
				processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				// restart/1000 asks for a restart after 1000 ms; the name comes from
				// serviceInstaller1, so it must match the ServiceName the service sets.
				processStartInfo.Arguments = string.Format("failure \"{0}\" reset= 0 actions= restart/1000", serviceInstaller1.ServiceName);
				process.StartInfo = processStartInfo;
				process.Start();
				process.WaitForExit();
				exitCode = process.ExitCode;
			}
			if (exitCode != 0)
			{
				throw new InvalidOperationException($"sc failure setting process exited with code {exitCode}");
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
			serviceProcessInstaller1 = new ServiceProcessInstaller();
			serviceInstaller1 = new ServiceInstaller();
			serviceProcessInstaller1.Account = ServiceAccount.LocalService;
			serviceProcessInstaller1.Password = null;
			serviceProcessInstaller1.Username = null;
			serviceInstaller1.ServiceName = "EvtaRia";
			Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller1 });
		}
	}
}
