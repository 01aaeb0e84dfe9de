using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows.Threading;

namespace VALVATRO.Simulator.SimulatorViewModel
{
	using VALVATRO.SimulatorLibrary;

	/// <summary>
	/// Server Log View model
	/// </summary>
	public class ServerLogViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// Callback function definition for updating the server log view manually 
		/// </summary>
		public delegate void UpdateServerLog();
		public event UpdateServerLog OnUpdateServerLog;
		/// <summary>
		/// Whole log as one text. Each entry begins with a newline.
		/// </summary>
		public StringBuilder ServerLogs
		{
			get { return m_logs; }
			set { m_logs = value; Notify("ServerLogs"); }
		}

		private StringBuilder m_logs = new StringBuilder();
		/// <summary>
		/// Captured when the object is built, so the view model must be created on the UI thread
		/// for the queued updates below to run there.
		/// </summary>
		private Dispatcher m_Dispatcher = Dispatcher.CurrentDispatcher;

		/// <summary>
		/// Same log with one item per line and no leading newlines. Only the data handler fills it.
		/// </summary>
		public ObservableCollection<string> ServerLog
		{
			get { return m_serverLog; }
			set { m_serverLog = value; }
		}
		private ObservableCollection<string> m_serverLog = new ObservableCollection<string>();

		/// <summary>
		/// Default constructor
		/// </summary>
		public ServerLogViewModel()
		{
		}


		/// <summary>
		/// Initialize function: register to listen to the simulator events 
		/// </summary>
		public void Initialize()
		{
			//Register for the simulator events
			Simulator.Instance().OnLogServerData += new Simulator.LogServerData(ServerLogViewModel_OnLogServerData);
			Simulator.Instance().OnLogServerError += new Simulator.LogServerErrorDelegate(ServerLogViewModel_OnLogServerError);
		}

		/// <summary>
		/// Close function
		/// </summary>
		public void Close()
		{
			// Unregister from the simulator events
			Simulator.Instance().OnLogServerData -= new Simulator.LogServerData(ServerLogViewModel_OnLogServerData);
			// A new delegate for the same target and method removes the one added in Initialize.
			Simulator.Instance().OnLogServerError -= new Simulator.LogServerErrorDelegate(ServerLogViewModel_OnLogServerError);
		}

		/// <summary>
		/// Callback function for handling server errors
		/// </summary>
		void ServerLogViewModel_OnLogServerError(ServerLogMode mode, string error)
		{
			switch (mode)
			{
				case ServerLogMode.InitilaizeError:
					ServerLogs.Append(String.Format("\nERROR STARTING SERVER ON PORT {0}", error));
					ServerLogs.Append("\n=========================================================");
					break;
				case ServerLogMode.StopServer:
					{
						ServerLogs.Append("\n=========================================================");
						ServerLogs.Append(String.Format("\nSERVER STOPPED ON PORT {0}", error));
						ServerLogs.Append("\n=========================================================");
					} break;
				case ServerLogMode.ResetCounters:
					// A reset also empties the log text.
					ServerLogs.Clear();
					break;
				default: break;
			}

			Notify("ServerLogs");

			if (OnUpdateServerLog != null)
			{
				OnUpdateServerLog.Invoke();
			}
		}
		/// <summary>
		/// Callback function for handling server data (read/writing to server)
		/// </summary>
		void ServerLogViewModel_OnLogServerData(ServerLogMode mode, string data)
		{
			try
			{
				//we need to invoke this on the UI thread, 
				//this way we avoid hawhring the UI with the events from the simulator, wait for all events to complete
				m_Dispatcher.BeginInvoke(new Action(() =>
				{
					switch (mode)
					{
						case ServerLogMode.InitilaizeError:
							ServerLogs.Append(String.Format("\nSTARTING SERVER ON PORT {0}", data));
							ServerLogs.Append("\n=========================================================");
							ServerLog.Add("");
							ServerLog.Add(String.Format("STARTING SERVER ON PORT {0}", data));
							ServerLog.Add("=========================================================");
							break;
						case ServerLogMode.Read:// Log server read data
						case ServerLogMode.Write:// Log server write data
							// Each entry starts with a newline, then the culture's short date, two
							// spaces, the short time, a space and a tab, and then the data.
							ServerLogs.Append(String.Format("\n{0}  {1} \t{2}", DateTime.Today.ToShortDateString(), DateTime.Now.ToShortTimeString(), data));
							ServerLog.Add(String.Format("{0}  {1} \t{2}", DateTime.Today.ToShortDateString(), DateTime.Now.ToShortTimeString(), data));
							break;
						case ServerLogMode.StopServer:
							{
								ServerLogs.Append("\n=========================================================");
								ServerLogs.Append(String.Format("\nSERVER STOPPED ON PORT {0}", data));
								ServerLogs.Append("\n=========================================================");
								ServerLog.Add("=========================================================");
								ServerLog.Add(String.Format("SERVER STOPPED ON PORT {0}", data));
								ServerLog.Add("=========================================================");

							} break;
						case ServerLogMode.ResetCounters:
							ServerLogs.Clear();
							ServerLog.Clear();
							break;
						default: break;
					}

					// The StringBuilder instance stays the same, so the view learns of new text
					// only through this notice.
					Notify("ServerLogs");

					if (OnUpdateServerLog != null)
					{
						OnUpdateServerLog.Invoke();
					}

				}), DispatcherPriority.Background);
			}
			catch (System.Exception)
			{
			}
		}

		private void Notify(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
