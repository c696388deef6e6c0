// A plain stand-in for the dedicated game server, which isn't here. It keeps the client slots, the
// dvars and the running flag, fills Module1 from them, and raises the addon's events from the console
// lines it reads on standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Addon
{
	internal static unsafe class Server
	{
		static Dictionary<string, string> Dvars = new Dictionary<string, string> { { "sv_maxclients", "18" } };
		static Queue<string> Buffer = new Queue<string>();
		static int ClientCount = int.Parse(Dvars["sv_maxclients"]);
		static ConnectionInfo_t* Clients = (ConnectionInfo_t*)Marshal.AllocHGlobal(ClientCount * sizeof(ConnectionInfo_t));
		static ClientGame* Games = (ClientGame*)Marshal.AllocHGlobal(ClientCount * sizeof(ClientGame));
		static bool[] Valid = new bool[ClientCount];
		static bool Running;
		// The last dvar value read, kept until the next read.
		static IntPtr DvarValue;

		static void Main()
		{
			Module1.GetClientGameByNum = ClientNum => &Games[ClientNum];
			Module1.GetCIClientByNum = ClientNum => &Clients[ClientNum];
			Module1.IsClientValid = Client => Valid[Client - Clients] ? 1 : 0;
			Module1.Get_ClientCount = () => ClientCount;
			Module1.Is_ServerRunning = () => Running ? 1 : 0;
			Module1.Com_GetDvar = GetDvar;
			Module1.Cbuf_AddText = Buffer.Enqueue;
			Module1.Com_Printf = Console.WriteLine;
			Module1.G_LogPrintf = Message => File.AppendAllText("server.log", Message + Environment.NewLine);

			PluginCode.Initialize();
			PluginCode.TriggerServerLoad();
			string Line;
			while ((Line = Console.ReadLine()) != null)
			{
				Buffer.Enqueue(Line);
				while (Buffer.Count > 0)
					if (!Execute(Buffer.Dequeue()))
						return;
				PluginCode.TriggerServerFrame();
			}
		}

		static sbyte* GetDvar(sbyte* Dvar)
		{
			string Value;
			Dvars.TryGetValue(new string(Dvar), out Value);
			Marshal.FreeHGlobal(DvarValue);
			DvarValue = Marshal.StringToHGlobalAnsi(Value ?? "");
			return (sbyte*)DvarValue;
		}

		static void Copy(string Text, sbyte* To, int Size)
		{
			byte[] Bytes = Encoding.Default.GetBytes(Text);
			int Length = Math.Min(Bytes.Length, Size - 1);
			Marshal.Copy(Bytes, 0, (IntPtr)To, Length);
			To[Length] = 0;
		}

		// Runs one console line; false for quit.
		static bool Execute(string Line)
		{
			string[] Words = Line.Split(' ');
			int Slot;
			string Rest = Words.Length > 2 ? Line.Substring(Words[0].Length + Words[1].Length + 2) : "";
			switch (Words[0])
			{
			case "set":
				Dvars[Words[1]] = Rest;
				break;
			case "map":
				Dvars["mapname"] = Words[1];
				Running = true;
				PluginCode.TriggerMapChange();
				break;
			case "fast_restart":
				PluginCode.TriggerFastRestart();
				break;
			case "connect":
				for (int i = 0; i < ClientCount; i++)
					if (!Valid[i])
					{
						Copy(Words[1], Clients[i].PlayerName, 32);
						Copy(Words[2], Clients[i].XUID, 32);
						Clients[i].Ping = int.Parse(Words[3]);
						Clients[i].Rate = int.Parse(Words[4]);
						string Reason = PluginCode.TriggerBanCheck(Clients[i].XUID);
						if (Reason != null)
							Console.WriteLine(Reason);
						else
						{
							Valid[i] = true;
							PluginCode.TriggerConnect(&Clients[i], i);
						}
						break;
					}
				break;
			case "spawn":
				Slot = int.Parse(Words[1]);
				PluginCode.TriggerSpawned(&Clients[Slot], Slot);
				break;
			case "say":
				Slot = int.Parse(Words[1]);
				IntPtr Message = Marshal.StringToHGlobalAnsi(Rest);
				if (PluginCode.TriggerSay((sbyte*)Message, &Clients[Slot], Slot) != ChatType.ChatNone)
					Console.WriteLine(new string(Clients[Slot].PlayerName) + ": " + Rest);
				Marshal.FreeHGlobal(Message);
				break;
			case "quit":
				return false;
			}
			return true;
		}
	}
}
