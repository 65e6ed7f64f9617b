using System.Collections.Generic;
using Godot;
using Newtonsoft.Json;
using Xunit;

// Settings.dat and Save<n>.dat are Newtonsoft JSON, written and read the way Settings, SaveFile.Save
// and the title do it.
[Collection("SaveFile.current")]
public class StartTests
{
	[Fact]
	public void SettingsSurviveTheJsonRoundTrip()
	{
		var file = new SettingsFile { musVol = 40, sfxVol = 0, run = true, autoFire = true, fullscreen = 2, fpsMode = 1 };
		file.keys[4] = Key.Enter;
		var back = JsonConvert.DeserializeObject<SettingsFile>(JsonConvert.SerializeObject(file));
		Assert.Equal((40, 0, true, true, 2, 1), (back.musVol, back.sfxVol, back.run, back.autoFire, back.fullscreen, back.fpsMode));
		// The stored keys replace the defaults rather than adding to them.
		Assert.Equal(file.keys, back.keys);
	}

	[Fact]
	public void SettingsFileMissingFieldsKeepsWorkingDefaults()
	{
		var back = JsonConvert.DeserializeObject<SettingsFile>("{\"musVol\":30}");
		Assert.Equal(30, back.musVol);
		Assert.True(back.sfxVol > 0);
		// UpdateKeys rebinds the first eight actions, and each default can be rebound to again.
		Assert.Equal(8, back.keys.Length);
		Assert.All(back.keys, k => Assert.Contains(k, SettingsFile.allowed));
		Assert.Equal(back.keys.Length, new HashSet<Key>(back.keys).Count);
	}

	[Fact]
	public void SaveSurvivesTheJsonRoundTrip()
	{
		SaveFile.current = new SaveFile { slot = 4, version = SaveFile.currentVer, room = Room.IDs.MartletHouse, position = new Vector2(790, -420) };
		SaveFile.AddFlag(SaveFile.Flags.Day1End);
		SaveFile.AddFlag(SaveFile.Flags.IsInDW);
		SaveFile.AddMoney(350);
		SaveFile.current.dwItems.Add(Items.IDs.BrickCandy);
		SaveFile.current.storage.Add(Items.IDs.RBJerky);
		SaveFile.current.time = [5, 7, 1];
		SaveFile.current.values[(int)SaveFile.Values.battleEncounters] = 3;
		SaveFile.current.battleMem[BattleMemory.Bosses.Axis] = [2, 7];
		var back = JsonConvert.DeserializeObject<SaveFile>(JsonConvert.SerializeObject(SaveFile.current));
		Assert.Equal(new[] { SaveFile.Flags.Day1End, SaveFile.Flags.IsInDW }, back.flags);
		Assert.Equal(350, back.dollars);
		Assert.Equal([Items.IDs.BrickCandy], back.dwItems);
		Assert.Equal([Items.IDs.RBJerky], back.storage);
		Assert.Equal([5, 7, 1], back.time);
		Assert.Equal(3, back.values[SaveFile.totalFights]);
		Assert.Equal([2, 7], back.battleMem[BattleMemory.Bosses.Axis]);
		Assert.Equal((4, Room.IDs.MartletHouse, new Vector2(790, -420)), (back.slot, back.room, back.position));
		// The title lists only saves of the current version.
		Assert.True(back.version >= 2);
	}

	[Fact]
	public void CloneSharesNothingWithTheSave()
	{
		// BattleMemory restores the save from a clone after a rematch.
		SaveFile.current = new SaveFile();
		SaveFile.current.dwItems.Add(Items.IDs.BrickCandy);
		var snapshot = (SaveFile)SaveFile.current.Clone();
		SaveFile.current.dwItems.Clear();
		SaveFile.AddFlag(SaveFile.Flags.Day1End);
		SaveFile.current.values[1] = 9;
		Assert.Equal([Items.IDs.BrickCandy], snapshot.dwItems);
		Assert.Empty(snapshot.flags);
		Assert.Equal(0, snapshot.values[1]);
	}

	[Fact]
	public void MoneyAndFlagsKeepTheirLimits()
	{
		SaveFile.current = new SaveFile();
		SaveFile.AddMoney(9990);
		SaveFile.AddMoney(50);
		Assert.Equal(9999, SaveFile.current.dollars);
		SaveFile.AddMoney(-10000);
		Assert.Equal(0, SaveFile.current.dollars);
		Assert.True(SaveFile.AddFlag(SaveFile.Flags.Day1End));
		Assert.False(SaveFile.AddFlag(SaveFile.Flags.Day1End));
		Assert.False(SaveFile.AddFlag(SaveFile.Flags.None));
		Assert.Single(SaveFile.current.flags);
	}

	[Fact]
	public void ItemsGoToTheirPocketsAndFullPocketsRefuse()
	{
		SaveFile.current = new SaveFile();
		Items.AddItem(Items.IDs.BrickCandy, Items.Type.Normal);
		Assert.Equal([Items.IDs.BrickCandy], SaveFile.current.lwItems);
		Items.AddItem(Items.IDs.BrickCandy, Items.Type.Storage);
		Assert.Equal([Items.IDs.BrickCandy], SaveFile.current.storage);
		SaveFile.AddFlag(SaveFile.Flags.IsInDW);
		Items.AddItem(Items.IDs.BrickCandy, Items.Type.Normal);
		Assert.Equal([Items.IDs.BrickCandy], SaveFile.current.dwItems);
		for (int i = 1; i < SaveFile.maxInvDW; i++)
			Items.AddItem(Items.IDs.BrickCandy, Items.Type.DarkWorld);
		// Key items count against the same 12 slots as the dark-world bag; weapons have their own.
		Assert.True(Items.CheckFull(Items.Type.Normal));
		Assert.True(Items.CheckFull(Items.Type.Key));
		Assert.False(Items.CheckFull(Items.Type.Weapon));
		Assert.False(Items.CheckFull(Items.Type.LightWorld));
	}
}
