/*
 * Builds plugin sources with mcs inside a fresh temporary folder, runs server.exe under mono there
 * with the given console lines on standard input, and checks what it prints and what it appends to
 * server.log. Compile writes each source into that folder and builds it into its plugins
 * subfolder, so Serve must come after every Compile a test needs. Each input line is run together
 * with any commands queued before it and is then followed by one frame, so printed output depends
 * on how many lines a test sends. Text a plugin logs to the console comes back as standard output,
 * one line per call.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test compiles plugins as the README shows and drives the stand-in server's console lines.
public class ServerTests
{
	/// <summary>
	/// addon.dll, which every plugin references, and server.exe are both taken from the test
	/// assembly's folder.
	/// </summary>
	static string Bin = AppDomain.CurrentDomain.BaseDirectory;
	/// <summary>
	/// xUnit makes a new instance for each test, so every test gets its own empty folder and its
	/// own server.log.
	/// </summary>
	string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

	static string Start(string File, string Arguments, string Folder, string Input)
	{
		ProcessStartInfo Info = new ProcessStartInfo(File, Arguments) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
		using (Process P = Process.Start(Info))
		{
			// Closing standard input ends the server's read loop after the last line, and standard
			// output is read to its end before waiting, so a full pipe cannot stall the child; a
			// nonzero exit fails the test with both streams as the message.
			P.StandardInput.Write(Input);
			P.StandardInput.Close();
			string Output = P.StandardOutput.ReadToEnd();
			P.WaitForExit();
			Assert.True(P.ExitCode == 0, Output + P.StandardError.ReadToEnd());
			return Output;
		}
	}

	void Compile(string Name, string Source, string References = "")
	{
		Directory.CreateDirectory(Path.Combine(Folder, "plugins"));
		// The prepended usings let plugin sources name CPlugin, LogType and System types directly.
		File.WriteAllText(Path.Combine(Folder, Name + ".cs"), "using System; using Addon;\n" + Source);
		// References must begin with a space, as in " -r:plugins/greeting.dll"; the dll lands in
		// plugins, relative to Folder.
		Start("mcs", "-t:library -r:" + Path.Combine(Bin, "addon.dll") + References + " -out:plugins/" + Name + ".dll " + Name + ".cs", Folder, "");
	}

	string Serve(params string[] Lines)
	{
		Directory.CreateDirectory(Folder);
		// Lines are joined without a trailing newline, yet the last one is still read as a line.
		return Start("mono", Path.Combine(Bin, "server.exe"), Folder, string.Join("\n", Lines));
	}

	string Run(string Plugins, params string[] Lines)
	{
		Compile("plugin", Plugins);
		return Serve(Lines);
	}

	string Log()
	{
		// The server appends server.log in its working directory, which is Folder.
		return File.ReadAllText(Path.Combine(Folder, "server.log"));
	}

	[Fact]
	public void PluginsLoadWithTheirDependencyAndHearServerLoad()
	{
		Compile("greeting", "public class Greeting { public static string Text = \"hello\"; }");
		Compile("plugin", "public class P : CPlugin { public override void OnServerLoad() { ServerLog(LogType.LogConsole, Greeting.Text); } }", " -r:plugins/greeting.dll");
		// A text file under a dll name must be reported and skipped without stopping the other
		// plugins, so hello is still the last output.
		File.WriteAllText(Path.Combine(Folder, "plugins", "broken.dll"), "not an assembly");
		string Output = Serve("quit");
		Assert.Contains("Couldn't load plugins/broken.dll", Output);
		Assert.EndsWith("hello\n", Output);
	}

	[Fact]
	public void ServerStartsWithoutPlugins()
	{
		// No plugins folder exists here, so the server must print nothing and still exit with code
		// 0.
		Assert.Equal("", Serve("map mp_crash", "quit"));
	}

	[Fact]
	public void ConnectHandsOnTheClient()
	{
		// Lines split on spaces only, so the tab stays in Bob's XUID word, yet C.XUID is expected
		// without it; Eve takes slot 1 because Bob holds slot 0.
		string Output = Run("public class P : CPlugin { public override void OnPlayerConnect(ServerClient C) { ServerLog(LogType.LogConsole, C.Name + \"|\" + C.XUID + \"|\" + C.ClientNum + \"|\" + C.Ping + \"|\" + C.Rate); } }",
			"connect Bob 0110000100000001\t 50 25000", "connect Eve 2 60 30000");
		Assert.Equal("Bob|0110000100000001|0|50|25000\nEve|2|1|60|30000\n", Output);
	}

	[Fact]
	public void BanCheckRefusesThePlayer()
	{
		// Eve's refusal prints only the reason and leaves slot 0 free, so Bob gets ClientNum 0.
		string Output = Run("public class P : CPlugin { public override string OnCheckBan(string xuid) { return xuid == \"bad\" ? \"Banned\" : null; } public override void OnPlayerConnect(ServerClient C) { ServerLog(LogType.LogConsole, C.Name + C.ClientNum); } }",
			"connect Eve bad 1 1", "connect Bob good 1 1");
		Assert.Equal("Banned\nBob0\n", Output);
	}

	[Fact]
	public void SpawnHandsOnTheClient()
	{
		// Eve holds slot 0, so spawn 1 reaches Bob.
		Assert.Equal("Bob1\n", Run("public class P : CPlugin { public override void OnPlayerSpawned(ServerClient C) { ServerLog(LogType.LogConsole, C.Name + C.ClientNum); } }",
			"connect Eve a 1 1", "connect Bob b 1 1", "spawn 1"));
	}

	[Fact]
	public void EachLineRunsAFrame()
	{
		// set prints nothing, so only the frame counter shows: two lines give frames 1 and 2.
		Assert.Equal("1\n2\n", Run("public class P : CPlugin { int Frames; public override void OnServerFrame() { ServerLog(LogType.LogConsole, (++Frames).ToString()); } }",
			"set a 1", "set b 2"));
	}

	[Fact]
	public void MapChangeAndFastRestart()
	{
		Assert.Equal("mp_crash\nrestart\n", Run("public class P : CPlugin { public override void OnMapChange() { ServerLog(LogType.LogConsole, GetDvar(\"mapname\")); } public override void OnFastRestart() { ServerLog(LogType.LogConsole, \"restart\"); } }",
			"map mp_crash", "fast_restart"));
	}

	[Fact]
	public void SetDvarRunsAsAConsoleLine()
	{
		// The dvar set during load must show by the first frame with its space kept, and an
		// unknown dvar must read as empty.
		Assert.Equal("[My Server][]\n", Run("public class P : CPlugin { public override void OnServerLoad() { SetDvar(\"sv_hostname\", \"My Server\"); } public override void OnServerFrame() { ServerLog(LogType.LogConsole, \"[\" + GetDvar(\"sv_hostname\") + \"][\" + GetDvar(\"unknown\") + \"]\"); } }",
			"set a 1"));
	}

	[Fact]
	public void ServerCommandRunsAsAConsoleLine()
	{
		// ServerCommand queues map mp_cmd at load; it runs before the first line's frame and
		// raises the map change.
		Assert.Equal("mp_cmd\n", Run("public class P : CPlugin { public override void OnServerLoad() { ServerCommand(\"map mp_cmd\"); } public override void OnMapChange() { ServerLog(LogType.LogConsole, GetDvar(\"mapname\")); } }",
			"set a 1"));
	}

	[Fact]
	public void GetClientsOnlyOfValidSlotsWhileRunning()
	{
		// The first frame follows connect but comes before map, so the server is not running:
		// none, null, True, True. After map, slot 0 holds Bob, giving Bob1 Bob. Slot 1 is empty
		// and 18 equals sv_maxclients, one past the last slot, so both stay null.
		string Output = Run("public class P : CPlugin { public override void OnServerFrame() { ServerLog(LogType.LogConsole, (GetClients() == null ? \"none\" : GetClients()[0].Name + GetClients().Count) + (GetClient(0) == null ? \" null\" : \" \" + GetClient(0).Name) + (GetClient(1) == null) + (GetClient(18) == null)); } }",
			"connect Bob a 1 1", "map mp_crash");
		Assert.Equal("none nullTrueTrue\nBob1 BobTrueTrue\n", Output);
	}

	[Fact]
	public void ServerLogGoesToConsoleOrLog()
	{
		// With no input lines the server only loads; LogData goes to server.log and not to the
		// console.
		Assert.Equal("to console\n", Run("public class P : CPlugin { public override void OnServerLoad() { ServerLog(LogType.LogConsole, \"to console\"); ServerLog(LogType.LogData, \"to log\"); } }"));
		Assert.Equal("to log\n", Log());
	}

	[Fact]
	public void ThrowingPluginIsLoggedAndTheNextRuns()
	{
		// A's exception must land in server.log while B still prints in the same frame.
		Assert.Equal("still runs\n", Run("public class A : CPlugin { public override void OnServerFrame() { throw new Exception(\"boom\"); } } public class B : CPlugin { public override void OnServerFrame() { ServerLog(LogType.LogConsole, \"still runs\"); } }",
			"set a 1"));
		Assert.Contains("boom", Log());
	}

	[Fact]
	public void SayHidesALineWithChatNone()
	{
		// ChatNone hides the first line, and ChatContinue lets the second print as name: message.
		Assert.Equal("Bob: hello\n", Run("public class P : CPlugin { public override ChatType OnSay(string Message, ServerClient C) { return Message == \"hidden\" ? ChatType.ChatNone : ChatType.ChatContinue; } }",
			"connect Bob a 1 1", "say 0 hidden", "say 0 hello"));
	}

	[Fact]
	public void FirstDecidedChatAnswerWinsPastAThrowingPlugin()
	{
		// A throws and B decides ChatGame, so D is never asked and asked never prints; the text
		// after the slot keeps its space.
		Assert.Equal("Bob: hi there\n", Run("public class A : CPlugin { public override ChatType OnSay(string Message, ServerClient C) { throw new Exception(\"boom\"); } } public class B : CPlugin { public override ChatType OnSay(string Message, ServerClient C) { return ChatType.ChatGame; } } public class D : CPlugin { public override ChatType OnSay(string Message, ServerClient C) { ServerLog(LogType.LogConsole, \"asked\"); return ChatType.ChatNone; } }",
			"connect Bob a 1 1", "say 0 hi there"));
		Assert.Contains("boom", Log());
	}
}
