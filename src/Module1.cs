using System;

namespace Addon
{
	/// <summary>
	/// The addon's side of the join to the server. The server fills in its functions when it loads
	/// the addon, before PluginCode.Initialize().
	/// </summary>
	internal static unsafe class Module1
	{
		public delegate ClientGame* ClientGameFunction(int ClientNum);
		public delegate ConnectionInfo_t* ClientFunction(int ClientNum);
		public delegate int ClientValidFunction(ConnectionInfo_t* Client);
		public delegate sbyte* DvarFunction(sbyte* Dvar);

		public static ClientGameFunction GetClientGameByNum;
		public static ClientFunction GetCIClientByNum;
		// Non-zero for a valid client.
		public static ClientValidFunction IsClientValid;
		public static Func<int> Get_ClientCount;
		// Non-zero while the server is running.
		public static Func<int> Is_ServerRunning;
		// The dvar's value as an ANSI string.
		public static DvarFunction Com_GetDvar;
		// Adds text to the server's command buffer, which runs it as a console line.
		public static Action<string> Cbuf_AddText;
		// Prints on the server console.
		public static Action<string> Com_Printf;
		// Writes a line to the server's log.
		public static Action<string> G_LogPrintf;

		public static void ExitProcess(uint ExitCode)
		{
			Environment.Exit((int)ExitCode);
		}
	}
}
