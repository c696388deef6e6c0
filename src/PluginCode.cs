/*
 * Hosts plugins and hands server events to them. Initialize hooks assembly resolution, creates the
 * plugin list, and loads every public concrete CPlugin subclass from the DLLs in the plugins
 * folder. Each Trigger method then calls the matching handler on every plugin in load order,
 * logging a plugin's exception and moving on to the next plugin. TriggerSay and TriggerBanCheck
 * stop at the first decisive answer. CPlugin supplies default handlers plus helpers for dvars,
 * client lookup and error reporting.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Addon
{
	public abstract partial class CPlugin
	{
		public virtual ChatType OnSay(string Message, ServerClient Client)
		{
			return ChatType.ChatContinue;
		}

		public virtual void OnPlayerConnect(ServerClient Client)
		{
		}

		public virtual void OnPlayerSpawned(ServerClient Client)
		{
		}

		/// <summary>
		/// Null means this plugin sets no ban. Any non-null string ends TriggerBanCheck and becomes
		/// its result.
		/// </summary>
		public virtual string OnCheckBan(string xuid)
		{
			return null;
		}

		public virtual void OnServerFrame()
		{

		}

		public virtual void OnServerLoad()
		{

		}

		public virtual void OnMapChange()
		{

		}

		public virtual void OnFastRestart()
		{

		}

		/// <summary>
		/// ErrorNormal only shows a message box. ErrorCritical and ErrorException show the box and
		/// then call Module1.ExitProcess(0) once it is closed. Any other value does nothing.
		/// </summary>
		public void ServerError(ErrorType error, string Message, string Function)
		{
			string Caption = "Server Error";
			switch (error)
			{
			case ErrorType.ErrorNormal:
				{
					MessageBox.Show(Function + "(): ERROR:\n" + Message, Caption);
					break;
				}
			case ErrorType.ErrorCritical:
				{
					MessageBox.Show(Function + "(): FATAL ERROR:\n" + Message, Caption);
					Module1.ExitProcess(0);
					break;
				}
			case ErrorType.ErrorException:
				{
					MessageBox.Show(Function + "(): EXCEPTION OCCURED:\n" + Message, Caption);
					Module1.ExitProcess(0);
					break;
				}
			}
		}

		/// <summary>
		/// The name goes into a temporary ANSI buffer, which is freed as soon as Com_GetDvar
		/// returns. The returned pointer is then read into a new managed string.
		/// </summary>
		public unsafe string GetDvar(string Dvar)
		{
			IntPtr ptr = Marshal.StringToHGlobalAnsi(Dvar);
			sbyte* result = Module1.Com_GetDvar((sbyte*)(ptr.ToPointer()));
			Marshal.FreeHGlobal(ptr);
			return new string(result);
		}

		/// <summary>
		/// For example, SetDvar("g_speed", "200") sends the console command "set g_speed 200".
		/// </summary>
		public void SetDvar(string Dvar, string Value)
		{
			ServerCommand(string.Format("set {0} {1}", Dvar, Value));
		}

		/// <summary>
		/// Returns null if ClientNum is not below the client count, the server is not running, or
		/// the entry is null or fails IsClientValid. Each call builds a new ServerClient.
		/// </summary>
		public unsafe ServerClient GetClient(int ClientNum)
		{
			if (ClientNum < Module1.Get_ClientCount())
				if (Module1.Is_ServerRunning() != 0)
				{
					ConnectionInfo_t* Client = Module1.GetCIClientByNum(ClientNum);
					if (Client != null && Module1.IsClientValid(Client) != 0)
					{
						ServerClient C = new ServerClient();
						C.SetInformation(Client, ClientNum);
						return C;
					}
					else
						return null;
				}
				else
					return null;
			else
				return null;
		}

		/// <summary>
		/// Returns null rather than an empty list when the server is not running. Invalid slots are
		/// skipped, so a client's list index can differ from its ClientNum.
		/// </summary>
		public unsafe List<ServerClient> GetClients()
		{
			if (Module1.Is_ServerRunning() == 0)
				return null;

			List<ServerClient> Clients = new List<ServerClient>();
			int ClientCount = Module1.Get_ClientCount();
			for (int i = 0; i < ClientCount; i++)
			{
				ConnectionInfo_t* Client = Module1.GetCIClientByNum(i);
				if (Client != null && Module1.IsClientValid(Client) != 0)
				{
					ServerClient C = new ServerClient();
					C.SetInformation(Client, i);
					Clients.Add(C);
				}
			}
			return Clients;
		}
	}

	internal partial class PluginCode
	{
		/// <summary>
		/// Stays null until Initialize runs, so any Trigger method called before then would fail on
		/// it.
		/// </summary>
		private static List<CPlugin> _plugins;
		internal static void LoadPlugins()
		{
			LoadAssemblies("plugins", "*.dll"); //Only load compiled .dll files
		}

		internal static void LoadAssemblies(string Folder, string Filter)
		{
			// The server also starts without a plugins folder.
			if (!Directory.Exists(Folder))
				return;
			foreach (string file in Directory.GetFiles(Folder, Filter))
			{
				try
				{
					// Every public non-abstract class derived from CPlugin is created and loaded.
					foreach (Type type in Assembly.LoadFile(new FileInfo(file).FullName).GetExportedTypes())
						if (type.IsSubclassOf(typeof(CPlugin)) && !type.IsAbstract)
							LoadPlugin((CPlugin)Activator.CreateInstance(type));
				}
				catch (Exception ex)
				{
					// A file that fails is reported and skipped.
					Module1.Com_Printf(string.Format("Couldn't load {0}: {1}", file, ex.Message));
				}
			}
		}

		public static void Initialize()
		{
			// The handler is attached before loading so that dependencies requested while plugins
			// are loaded and inspected can be resolved.
			AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
			_plugins = new List<CPlugin>();
			LoadPlugins();
		}

		public static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
		{
			// Any requested name containing "addon", matched case-sensitively, is answered with
			// this running assembly.
			if (args.Name.Contains("addon"))
				return Assembly.GetExecutingAssembly();

			#region Check AppDomain
			Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies(); //Check the AppDomain to see if the file is already loaded
			for (int i = 0; i < assemblies.Length; i++)
			{
				Assembly assembly = assemblies[i];
				if (assembly.FullName == args.Name)
					return assembly;
			}
			#endregion

			#region Load By File
			// Every file in the folder is tried, not only DLLs. A file that GetAssemblyName
			// rejects throws and is skipped by the empty catch.
			string[] files = Directory.GetFiles("plugins");
			for (int i = 0; i < files.Length; i++)
			{
				string file = files[i];
				try
				{
					string fullPath = new FileInfo(file).FullName;
					AssemblyName name = AssemblyName.GetAssemblyName(fullPath);
					if (name.FullName == args.Name) 
						return Assembly.LoadFile(fullPath); //If the name of the dll file is equal to the resolve name, load from the full file and return the assembly
				}
				catch (Exception)
				{

				}
			}
			#endregion

			// Returning null leaves the runtime to report the load failure.
			return null;
		}

		/// <summary>
		/// There is no duplicate check, so a plugin added twice receives every event twice.
		/// </summary>
		public static void LoadPlugin(CPlugin script)
		{
			_plugins.Add(script); //Add script to our list of plugins
		}

		/// <summary>
		/// One ServerClient is built and the same instance is passed to every plugin.
		/// </summary>
		public static unsafe void TriggerConnect(ConnectionInfo_t* Client, int ClientNum)
		{
			ServerClient C = new ServerClient();
			C.SetInformation(Client, ClientNum);

			foreach (CPlugin plugin in _plugins)
			{
				try
				{
					plugin.OnPlayerConnect(C);
				}
				catch (Exception ex)
				{
					plugin.ServerLog(LogType.LogData, ex.ToString());
				}
			}
		}

		public static unsafe void TriggerSpawned(ConnectionInfo_t* Client, int ClientNum)
		{
			ServerClient C = new ServerClient();
			C.SetInformation(Client, ClientNum);

			foreach (CPlugin plugin in _plugins)
			{
				try
				{
					plugin.OnPlayerSpawned(C);
				}
				catch (Exception ex)
				{
					plugin.ServerLog(LogType.LogData, ex.ToString());
				}
			}
		}

		public static unsafe ChatType TriggerSay(sbyte* Message, ConnectionInfo_t* Client, int ClientNum)
		{
			ServerClient C = new ServerClient();
			C.SetInformation(Client, ClientNum);

			// The message is converted once and shared by all plugins.
			string managedString = new string(Message);
			foreach (CPlugin plugin in _plugins)
			{
				try
				{
					// The first answer other than ChatContinue decides and later plugins are not asked.
					// A plugin that throws counts as ChatContinue.
					ChatType Chat = plugin.OnSay(managedString, C);
					if (Chat != ChatType.ChatContinue)
						return Chat;
				}
				catch (Exception ex)
				{
					plugin.ServerLog(LogType.LogData, ex.ToString());
				}
			}
			return ChatType.ChatContinue;
		}

		public static unsafe string TriggerBanCheck(sbyte* XUID)
		{
			string Ban = null;
			// This XUID is not trimmed, unlike ServerClient.XUID, so plugins may see it with
			// surrounding whitespace.
			string managedString = new string(XUID);
			foreach (CPlugin plugin in _plugins)
			{
				try
				{
					Ban = plugin.OnCheckBan(managedString);
					if (Ban != null)
						return Ban;
				}
				catch (Exception ex)
				{
					plugin.ServerLog(LogType.LogData, ex.ToString());
				}
			}
			return null;
		}

		/// <summary>
		/// A plugin that throws on every call is logged on every call.
		/// </summary>
		public static void TriggerServerFrame()
		{
			foreach (CPlugin plugin in _plugins)
			{
				try
				{
					plugin.OnServerFrame();
				}
				catch (Exception ex)
				{
					plugin.ServerLog(LogType.LogData, ex.ToString());
				}
			}
		}

		public static void TriggerServerLoad()
		{
			foreach (CPlugin plugin in _plugins)
			{
				try
				{
					plugin.OnServerLoad();
				}
				catch (Exception ex)
				{
					plugin.ServerLog(LogType.LogData, ex.ToString());
				}
			}
		}

		public static void TriggerMapChange()
		{
			foreach (CPlugin plugin in _plugins)
			{
				try
				{
					plugin.OnMapChange();
				}
				catch (Exception ex)
				{
					plugin.ServerLog(LogType.LogData, ex.ToString());
				}
			}
		}

		public static void TriggerFastRestart()
		{
			foreach (CPlugin plugin in _plugins)
			{
				try
				{
					plugin.OnFastRestart();
				}
				catch (Exception ex)
				{
					plugin.ServerLog(LogType.LogData, ex.ToString());
				}
			}
		}
	};
}
