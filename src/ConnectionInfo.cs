/*
 * Wraps the server's native per-client connection entry in managed objects.
 * ServerClient.SetInformation copies the name, XUID, ping and rate out of a ConnectionInfo_t
 * pointer into private fields, which read-only properties then expose. It also creates fresh
 * Ammo_t and Stats_t objects, and each of them fetches its own ClientGame pointer for the same
 * client number. The enums are the chat verdicts, error levels, log targets, spectate modes and
 * teams that plugin code passes around.
 */
using System;

namespace Addon
{
	// The server's per-client connection entry: only what the addon reads.
	internal unsafe struct ConnectionInfo_t
	{
		/// <summary>
		/// Read with new string(sbyte*), which stops at the first zero byte.
		/// </summary>
		public fixed sbyte PlayerName[32];
		public fixed sbyte XUID[32];
		public int Ping;
		public int Rate;
	}

	// The server's per-client game state: the addon keeps pointers to it but reads nothing yet.
	internal struct ClientGame
	{
	}

	public class Stats_t
	{
		private unsafe ClientGame* CG;
		internal Stats_t()
		{
		}

		internal unsafe void SetInformation(int ClientNum)
		{
			CG = Module1.GetClientGameByNum(ClientNum);
		}
	}

	public class Ammo_t
	{
		private unsafe ClientGame* CG;
		internal Ammo_t()
		{
		}

		internal unsafe void SetInformation(int ClientNum)
		{
			CG = Module1.GetClientGameByNum(ClientNum);
		}
	}

	public class ServerClient
	{
		private unsafe ClientGame* CG;
		private string _Name;
		private string _XUID;
		private int _ClientNum;
		private int _Ping;
		private int _Rate;
		public Stats_t Stats;
		public Ammo_t Ammo;
		internal ServerClient()
		{
		}

		internal unsafe void SetInformation(ConnectionInfo_t* Client, int ClientNum)
		{
			_Name = new string(Client->PlayerName);
			// Only the XUID has leading and trailing whitespace trimmed. The name is kept exactly
			// as read.
			_XUID = new string(Client->XUID).Trim();
			_ClientNum = ClientNum;
			_Ping = Client->Ping;
			_Rate = Client->Rate;
			CG = Module1.GetClientGameByNum(ClientNum);
			// Each call replaces Ammo and Stats with new objects. Any reference taken earlier
			// still points at the old objects.
			Ammo = new Ammo_t();
			Stats = new Stats_t();
			Ammo.SetInformation(ClientNum);
			Stats.SetInformation(ClientNum);
		}

		public string Name
		{
			get
			{
				return _Name;
			}
		}

		public string XUID
		{
			get
			{
				return _XUID;
			}
		}

		public int ClientNum
		{
			get
			{
				return _ClientNum;
			}
		}

		public int Ping
		{
			get
			{
				return _Ping;
			}
		}

		public int Rate
		{
			get
			{
				return _Rate;
			}
		}

	}

	/// <summary>
	/// ChatContinue lets TriggerSay ask the next plugin. Any other value ends the chain and is
	/// returned.
	/// </summary>
	public enum ChatType
	{
		ChatContinue,
		ChatNone,
		ChatGame,
		ChatAll
	};

	public enum ErrorType
	{
		ErrorNormal,
		ErrorCritical,
		ErrorException
	};

	public enum LogType
	{
		LogConsole,
		LogData
	};

	public enum SpectateTypes
	{
		Freelook = 0,
		AllTeams = 16,
		Allies = 19,
		Axis = 21,
		None = 23
	};

	public enum Teams
	{
		FFA,
		Axis,
		Allies,
		Spectator
	};
}
