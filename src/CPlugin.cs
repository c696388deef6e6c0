/*
 * Sends plugin log text to the console or the data log, and queues server commands through
 * Module1.
 */
namespace Addon
{
	public abstract partial class CPlugin
	{
		public void ServerLog(LogType Type, string Message)
		{
			if (Type == LogType.LogConsole)
				Module1.Com_Printf(Message);
			else
				Module1.G_LogPrintf(Message);
		}

		public void ServerCommand(string Command)
		{
			Module1.Cbuf_AddText(Command);
		}
	}
}
