using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The text loaders open these files with FileAccess and no fallback, and index their lines and
// keys straight from the code, so the data must hold whatever the code reads.
public class TextTests
{
	static readonly string root = FindRoot();
	static readonly string data = Path.Combine(root, "Data", "Text_EnUS");

	static string FindRoot()
	{
		var d = new DirectoryInfo(Directory.GetCurrentDirectory());
		while (!File.Exists(Path.Combine(d.FullName, "Game.csproj"))) d = d.Parent;
		return d.FullName;
	}

	static string Source => string.Concat(Directory.GetFiles(Path.Combine(root, "src"), "*.cs").Select(File.ReadAllText));

	// The file's last newline ends its last line and starts none.
	static string[] Lines(string file) => File.ReadAllText(Path.Combine(data, file)).Replace("\r", "").TrimEnd('\n').Split('\n');

	static int MaxIndex(string pattern) => Regex.Matches(Source, pattern).Max(m => int.Parse(m.Groups[1].Value));

	[Fact]
	public void EveryDialogueKeyInTheCodeIsInMainOrTalks()
	{
		var keys = Lines("Main.txt").Concat(Lines("Talks.txt")).Where(l => l.StartsWith('@')).Select(l => l[1..]).ToHashSet();
		var missing = Regex.Matches(Source, @"(?:GetText|Routine|GetDiagClone|GetTextClone)\(\s*(?:in |ref )?""([^""]+)""\s*[,)]")
			.Select(m => m.Groups[1].Value).Where(k => !keys.Contains(k)).Distinct();
		Assert.Empty(missing);
	}

	[Fact]
	public void LineIndexedFilesHoldEveryLineTheCodeReads()
	{
		Assert.True(Lines("CommonText.txt").Length > MaxIndex(@"common\[(\d+)\]"));
		Assert.True(Lines("BattleNarration.txt").Length > MaxIndex(@"(?:GetNarration\(|battleNarration\[)(\d+)"));
		Assert.True(Lines("BattleMes.txt").Length > MaxIndex(@"GetEnemyMes\((\d+)\)"));
		// HonvichQuiz's last answer block starts at line 47; Intro reads line 9.
		Assert.True(Lines("HonvichQuiz.txt").Length > 50);
		Assert.True(Lines("Rooms/Intro.txt").Length > 9);
		Assert.True(Lines("WarpDoor.txt").Length > MaxIndex(@"names\[(?:\w+ \? )?(\d+)"));
	}
}
