/*
 * Reads SKILL.md from the given folder as UTF-8 text, returning an empty string when the file is
 * missing or unreadable, and logging read failures.
 */
using System;
using System.IO;
using System.Text;

namespace ElvoLio.Rpc;

internal static class SkillsLoader
{
	public static string LoadSystemPrompt(string skillsPath)
	{
		var path = Path.Combine(skillsPath, "SKILL.md");

		if (!File.Exists(path))
			return string.Empty;

		try
		{
			return File.ReadAllText(path, Encoding.UTF8);
		}
		catch (Exception e)
		{
			Console.Error.WriteLine($"[IxreVo.MCP.Bridge] Could not load skills: {e.Message}");
			return string.Empty;
		}
	}
}
