using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MaplePlugin.Functions;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;

namespace MaplePlugin
{
	/// <summary>
	/// The plug-in's start: the host loads it, lists and evaluates its maple() functions and creates its
	/// Maple regions. It also holds the settings and the log that both use.
	/// </summary>
	public class Plugin : IWorksheetPlugin
	{
		private List<IFunction> _functions;

		#region Settings, Log
		public static bool IsRunningOnMono
		{
			get { return Type.GetType("Mono.Runtime") != null; }
		}

		private static string PluginDir
		{
			get { return Path.GetDirectoryName(typeof(Plugin).Assembly.Location); }
		}

		// Maple's own environment variable names its folder; without it Maple is looked for beside the plug-in.
		public static string MapleDir
		{
			get { return Environment.GetEnvironmentVariable("MAPLE") ?? PluginDir; }
		}

		public static string MapleInterpreter
		{
			get { return IsRunningOnMono ? Path.Combine(MapleDir, "bin", "maple") : Path.Combine(MapleDir, "bin", "cmaple.exe"); }
		}

		public static string TempDir
		{
			get { return Path.Combine(Path.GetTempPath(), "MaplePlugin"); }
		}

		public static string LogFile
		{
			get { return Path.Combine(PluginDir, "MaplePlugin.log"); }
		}

		// Maple lines, such as with(LinearAlgebra):, written before each maple() script.
		public static string WithIncFile
		{
			get { return Path.Combine(PluginDir, "with.inc"); }
		}

		public static void LogInfo(string format, params object[] args)
		{
			Log("INFO", string.Format(format, args));
		}

		public static void LogError(string text)
		{
			Log("ERROR", text);
		}

		private static void Log(string level, string text)
		{
			File.AppendAllText(LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, level, text, Environment.NewLine));
		}
		#endregion

		#region Host calls
		public void Initialize()
		{
			_functions = maple.Arguments.Select(n => (IFunction)new maple(n)).ToList();
			LogInfo("Initialized; Maple is {0}", MapleInterpreter);
		}

		public TermInfo[] GetFunctions(SessionProfile sessionProfile)
		{
			return _functions.Select(f => f.GetTermInfo(sessionProfile.Language)).ToArray();
		}

		public bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
		{
			IFunction function = _functions.FirstOrDefault(f => f.Info.Text == root.Text && f.Info.ArgsCount == root.ArgsCount);
			return function != null && function.ExpressionEvaluation(root, args, ref context, ref result);
		}

		public RegionBase CreateRegion(SessionProfile sessionProfile)
		{
			return new Maple(sessionProfile);
		}

		public void Dispose()
		{
		}
		#endregion
	}
}
