using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Services;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using vcdbaPSlib;
namespace PSListeningAgent
{
	#region SERVICE_STATUS
	// The actual structure used in the Advapi32.dll to set the service status, not used by .NET developers usually
	// However, in thsi case, we need to call it directly to let Windows (SC) know we are STILL ALIVE but taking longer than
	// The default 30 seconds to start/stop
	public struct SERVICE_STATUS
	{
		/// <summary>
		/// This value indicates the type of service, courtesy of winsvc.h
		/// </summary>
		public int serviceType;
		/// <summary>
		/// Is the service running, stopped, paused, or in another state?
		/// </summary>
		public int currentState;
		/// <summary>
		/// Does the service accept being stopped, paused?
		/// </summary>
		public int controlsAccepted;
		/// <summary>
		/// Holds an error code for if an error occurs stopping/starting.
		/// </summary>
		public int win32ExitCode;
		public int serviceSpecificExitCode;
		/// <summary>
		/// This is the major one - used to let SCM know we are still starting
		/// </summary>
		public int checkPoint;
		/// <summary>
		/// Estimated time, in milliseconds, that a pending start/stop operation needs
		/// </summary>
		public int waitHint;
	};

	// An enumerated type containing all possibilities for a service state. Courtesy of winsvc.h
	public enum State
	{
		SERVICE_STOPPED = 0x00000001,
		SERVICE_START_PENDING = 0x00000002,
		SERVICE_STOP_PENDING = 0x00000003,
		SERVICE_RUNNING = 0x00000004,
		SERVICE_CONTINUE_PENDING = 0x00000005,
		SERVICE_PAUSE_PENDING = 0x00000006,
		SERVICE_PAUSED = 0x00000007,
	}


	#endregion

	#region PSListeningService
	/// <summary>
	/// Vcdb Server Listening Service.
	/// </summary>
	public class PSListeningService : System.ServiceProcess.ServiceBase
	{
		// For the StartPending/StopPending signals sent to the SCM
		private SERVICE_STATUS myServiceStatus;
		[System.Runtime.InteropServices.DllImport("ADVAPI32.DLL" , EntryPoint="SetServiceStatus")] public static extern bool SetServiceStatus(IntPtr hServiceStatus, ref SERVICE_STATUS lpServiceStatus);
 		
		// handle thread abort
		Thread workerThread = null;
				
		public PSListeningService()
		{
			this.CanPauseAndContinue = true;
			this.CanHandleSessionChangeEvent = false;
			this.ServiceName = "RMSQLAgent";
		}
		/// <summary>
		/// The main entry point for the process
		/// </summary>
		static void Main()
		{
			try
			{                                
				vcdbaPSlib.Logger.Write("PSListeningService.Main - Service main method starting...");
				ServiceBase[] ServicesToRun;

				ServicesToRun = new ServiceBase[] { new PSListeningService() };

				System.ServiceProcess.ServiceBase.Run(ServicesToRun);
				vcdbaPSlib.Logger.Write("PSListeningService.Main - Service main method exiting...");
			}
			catch (Exception ex)
			{
                vcdbaPSlib.Logger.Write(ex.ToString());
			}
		}
		private void InitializeComponent()
		{
			this.CanPauseAndContinue = true;
			this.CanShutdown = true;
			this.CanHandleSessionChangeEvent = false;
			this.ServiceName = "RMSQLAgent";
		}
		/// <summary>	
		/// Set things in motion so your service can do its work.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			// send normal startpending signal to OS (SCM)
			IntPtr handle = this.ServiceHandle;
			myServiceStatus.currentState = (int)State.SERVICE_START_PENDING;
			SetServiceStatus(handle, ref myServiceStatus);

			if (workerThread == null   ||   (( workerThread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) != 0))
			{
				stop.Reset();	// a worker stopped by StopWorker starts again, listening
				paused = false;
				workerThread = new Thread(new ThreadStart(this.ServiceWorkerMethod));
				workerThread.Start();
			}

			// send normal running signal to OS (SCM)
			myServiceStatus.currentState = (int)State.SERVICE_RUNNING;
			SetServiceStatus(handle, ref myServiceStatus);

		}

		/// <summary>
		/// Signifies that the service has been stopped.
		/// </summary>
		protected override void OnStop()
		{
			vcdbaPSlib.Logger.Write("Got a stop command, requesting additional time...");
			try
			{
				RequestAdditionalTime(5000);
			}
			catch (InvalidOperationException)
			{
				// no stop is pending (the StopWorker command): there is no time to ask for
			}
			// ask production logic to wind down
			if (workerThread != null   &&  workerThread.IsAlive)
			{
				vcdbaPSlib.Logger.Write("signaling stop...");
				stop.Set();
				Thread.Sleep(1);
				int retryCount = 5;
				while (retryCount != 0 && workerThread.IsAlive)
				{
					Thread.Sleep(1000);
					retryCount--;
				}
				if (retryCount == 0)
				{
					vcdbaPSlib.Logger.Write("retry failed - aborting the thread");
					workerThread.Abort();
				}
			}
			
			ExitCode = 0;
		}
		protected override void OnPause()
		{
			if (workerThread != null   &&  workerThread.IsAlive   &&   ((workerThread.ThreadState & (ThreadState.SuspendRequested | ThreadState.Suspended)) == 0))
			{
				pause.Set();
				Thread.Sleep(5000);
			}
		}
		protected override void OnContinue()
		{
			if (workerThread != null   &&   paused)
			{
				pause.Set();
			}

		}
		protected override void OnCustomCommand(int command)
		{
			switch ((PSListeningServiceCustomCommands)command) {
				case PSListeningServiceCustomCommands.StopWorker:
					OnStop();
					break;
				case PSListeningServiceCustomCommands.RestartWorker:
					OnStart(null);
					break;
				default:
					break;
			}
		}

		// http://support.microsoft.com/default.aspx?scid=kb;EN-US;317173
		private static ManualResetEvent pause = new ManualResetEvent(false);
		private static ManualResetEvent stop = new ManualResetEvent(false);
		private static volatile bool paused = false;	// set by the worker while its channel does not listen
		public void ServiceWorkerMethod()
		{
			TcpServerChannel   tcpChannel = null;
			HttpServerChannel   httpChannel = null;

			try
			{
				int tcpPort = 9932;
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\ZENTETRA\\VCDBA_SQL");
				if (key != null)
				{
					string sPortNo = key.GetValue("PortNo", "9932").ToString();
					key.Close();
					tcpPort = int.Parse(sPortNo);
				}
				Logger.Write("Using Port: " + tcpPort);

				IDictionary dict = new Hashtable();
				dict["port"] = tcpPort;
				dict["useIpAddress"] = false;
				tcpChannel = new TcpServerChannel(dict, null);
				ChannelServices.RegisterChannel(tcpChannel, false);
				Logger.Write("Tcp channel set up.");

				TrackingServices.RegisterTrackingHandler(new TrackingHandler());
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(SQLObject), "SQLObject", WellKnownObjectMode.Singleton);
				vcdbaPSlib.Logger.Write("SQL Object Exposed.");
				RemotingConfiguration.RegisterWellKnownServiceType(typeof (RCObject), "RCObject", WellKnownObjectMode.Singleton);
				vcdbaPSlib.Logger.Write("RC Object Exposed.");
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(LocalObject), "LocalObject", WellKnownObjectMode.Singleton);
				vcdbaPSlib.Logger.Write("Local Object Exposed.");
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(RmSqlObject), "RmSqlObject", WellKnownObjectMode.Singleton);

				WaitHandle[] waitHandles = new WaitHandle[]
				{
					pause,
					stop
				};

				int WaitReturn = -1;
				while (true)
				{
					Logger.Write("PSListeningService.WorkerThread - heartbeat cycle.");
					WaitReturn = WaitHandle.WaitAny(waitHandles);
					Logger.Write(WaitReturn == 0 ? "Pause" : "Stop event signaled");
					if (WaitReturn == 1)
					{
						// this is the only way out (from the stop-wait state)
						break;
					}
					// a pause stops the channel listening, the next signal (continue) starts it again
					pause.Reset();
					paused = !paused;
					if (paused) tcpChannel.StopListening(null); else tcpChannel.StartListening(null);
					Logger.Write(paused ? "Paused - not listening." : "Continued - listening again.");
				}
			}
			catch(Exception ex)
			{
				Logger.Write(ex.ToString());
			}

			if (tcpChannel != null || httpChannel != null)
			{
				foreach (IChannel channel in ChannelServices.RegisteredChannels)
				{
					ChannelServices.UnregisterChannel(channel);
				}
			}
		}
	}
	#endregion

	#region ProjectInstaller class
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller RMListeningAgent;

		public ProjectInstaller()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.RMListeningAgent = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // RMListeningAgent
            // 
            this.RMListeningAgent.Description = "Recovery Manager Listening Agent";
            this.RMListeningAgent.ServiceName = "RMSQLAgent";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.RMListeningAgent});

		}


		#endregion

	}
	#endregion

	// enum for custom commands
	public enum PSListeningServiceCustomCommands
	{
		StopWorker = 128,
		RestartWorker,
		CheckWorker
	}
}
