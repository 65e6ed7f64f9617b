/*
 * Scripts a staged cutscene as one coroutine: Tram yields null at each step, and whatever advances
 * the enumerator decides when it resumes. It alternates the dialogue keys TramEvent5 through
 * TramEvent9 with timed pauses and animated moves of the two party members, entities[0] and
 * entities[1], using positions read from the nodes array. Each dialogue is followed by a loop that
 * resumes only once TextSystem.instance is hidden. It ends by starting the FightingGame at
 * nodes[9].
 */
using Godot;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

[GlobalClass]
public partial class ChujinDWEvents : Node2D
{
	public IEnumerator Tram()
	{
		nodes[2].Visible = false;
		Party.LookAt(Vector2.Up);
		// This waits until Main.deltaTime has summed to 60. The same pattern with other targets
		// paces every pause below.
		for (float i = 0; i < 60; i += Main.deltaTime)
		{
			yield return null;
		}
		Party.Emoticon(Entity.Emoticons.Exclaim, true);
		Audio.ChangeMusic();
		string txt = "TramEvent5";
		TextSystem.GetText(ref txt);

		while (TextSystem.instance.Visible) { yield return null; }
		// The explosion waits until Player.entity.emoticonObj is no longer a valid instance.
		while (IsInstanceValid(Player.entity.emoticonObj)) { yield return null; }
		Audio.PlaySound("snd_explosion.wav");
		CameraController.Shake(30f, 1f);
		Party.UpdateFollowerEntities();
		entities[0].anim.Play("Fall");
		// The entity drops from endPos, 140 above nodes[1], to startPos, 20 below it. The loop
		// lerps from endPos toward startPos, so the names run opposite to the motion.
		Vector2 endPos = nodes[1].GlobalPosition + Vector2.Up * 140;
		Vector2 startPos = nodes[1].GlobalPosition + Vector2.Down * 20;
		Vector2[] startMidPos = new Vector2[] { Party.party[0].oEntity.GlobalPosition, Party.party[1].oEntity.GlobalPosition };
		Vector2[] endMidPos = null;
		Party.party[1].oEntity.anim.Play("Surprise");
		Party.party[1].oEntity.sprite.FlipH = true;
		Party.party[0].oEntity.anim.Play("Hurt");
		for (float i = 0, duration = 30; i <= duration; i += Main.deltaTime)
		{
			// normal goes from 0 to 1 over 30. At i = 15 it is 0.5, and entities[0] sits halfway
			// between the two points.
			var normal = Mathf.Min(i / duration, 1);
			// This is filled on the first pass only, before any yield, so the end points are the
			// children's positions at that moment.
			endMidPos ??= new Vector2[] { nodes[3].GetChild<Node2D>(0).GlobalPosition, nodes[4].GetChild<Node2D>(0).GlobalPosition };
			for (int j = 0; j < 2; j++)
			{
				var member = Party.party[j].oEntity;
				// Member j is paired with nodes[3 + j]: that node's position is the third
				// argument, and its first child supplied the member's end point.
				member.GlobalPosition = Common.Beizier(startMidPos[j], endMidPos[j], nodes[3 + j].GlobalPosition, normal);
			}
			entities[0].GlobalPosition = endPos.Lerp(startPos, normal);
			yield return null;
		}
		entities[0].anim.Play("Land");
		entities[0].Shake(10, 1);
		CameraController.Shake(30f, 2f);
		for (float i = 0; i < 120; i += Main.deltaTime)
		{
			yield return null;
		}
		entities[0].LookAt(Vector2.Left);
		for (int i = 0; i < 2; i++)
		{
			Party.party[i].oEntity.LookAt(Vector2.Right);
		}
		for (float i = 0; i < 60; i += Main.deltaTime)
		{
			yield return null;
		}
		Room.current.DoMusic(1);
		txt = "TramEvent6";
		TextSystem.GetText(ref txt);
		
		while (TextSystem.instance.Visible) { yield return null; }
		entities[0].DoAutoMove(new Vector2(nodes[5].GlobalPosition.X, entities[0].GlobalPosition.Y), .7f);
		entities[0].moving.doFacing = false;
		for (int i = 0; i < 2; i++)
		{
			Party.party[i].oEntity.DoAutoMove(Party.party[i].oEntity.GlobalPosition + Vector2.Left * 30, .2f);
			Party.party[i].oEntity.moving.doFacing = false;
		}
		AudioStreamPlayer walkSound = null;
		// The loop ends when entities[0] stops moving or the party reports stopped, whichever
		// comes first.
		while (entities[0].moving != null && !Party.IsStopped())
		{
			// IsInstanceValid is false for null, so the first pass starts a footstep, and a new
			// one starts whenever the previous player is no longer valid.
			if (entities[0].moving != null && !IsInstanceValid(walkSound))
			{
				walkSound = Audio.PlaySound("snd_footstep2.wav");
			}
			yield return null;
		}
		for (float i = 0; i < 30; i += Main.deltaTime)
		{
			yield return null;
		}
		txt = "TramEvent7";
		TextSystem.GetText(ref txt);
		
		while (TextSystem.instance.Visible) { yield return null; }
		for (float i = 0; i < 80; i += Main.deltaTime)
		{
			yield return null;
		}
		entities[0].Emoticon(Entity.Emoticons.Exclaim);
		Party.Emoticon(Entity.Emoticons.Exclaim, true);
		Audio.ChangeMusic();
		txt = "TramEvent8";
		TextSystem.GetText(ref txt);
		
		// Both the dialogue and the emoticon of entities[0] must be gone before the second
		// explosion.
		while (TextSystem.instance.Visible || IsInstanceValid(entities[0].emoticonObj)) { yield return null; }
		Audio.PlaySound("snd_explosion.wav");
		CameraController.Shake(30f, 1f);
		Party.party[1].oEntity.anim.Play("Surprise");
		Party.party[1].oEntity.sprite.FlipH = true;
		Party.party[0].oEntity.anim.Play("Hurt");
		Party.party[0].oEntity.sprite.FlipH = false;
		endPos = nodes[5].GlobalPosition + Vector2.Up * 100;
		startPos = entities[0].GlobalPosition;
		entities[1].anim.Play("Fall");
		entities[0].anim.Play("Hurt");
		// Y is the fixed value 20. Only X follows nodes[0], shifted 20 to the right.
		var deskEnd = new Vector2(nodes[0].GlobalPosition.X + 20, 20);
		for (float i = 0, duration = 30; i <= duration; i += Main.deltaTime)
		{
			var normal = Mathf.Min(i / duration, 1);
			entities[0].GlobalPosition = Common.Beizier(startPos, nodes[6].GlobalPosition, deskEnd, normal);
			entities[1].GlobalPosition = endPos.Lerp(nodes[5].GlobalPosition, normal);
			yield return null;
		}
		entities[1].anim.Play("Land");
		for (float i = 0; i < 120; i += Main.deltaTime)
		{
			yield return null;
		}
		for (int i = 0; i < 2; i++)
		{
			Party.party[i].oEntity.UpdateAnim(true);
		}
		entities[0].UpdateAnim(true);
		entities[1].LookAt(Vector2.Right);
		Room.current.DoMusic(2);
		txt = "TramEvent9";
		TextSystem.GetText(ref txt);
		while (TextSystem.instance.Visible) { yield return null; }
		Audio.ChangeMusic(null, 1f);
		for (int i = 0; i < 2; i++)
		{
			Party.party[i].oEntity.anim.Play("Spin");
		}
		// The collider is turned off for the scripted move and turned back on with its default
		// argument once Party.IsStopped reports done.
		Party.ChangeCollider(false);
		Party.MoveTo(new Vector2[] { nodes[7].GlobalPosition, nodes[7].GetChild<Node2D>(0).GlobalPosition }, 1.5f, true, Entity.Direction.North);
		while (!Party.IsStopped()) { yield return null; }
		Party.ChangeCollider();
		Audio.PlaySound("snd_noise.wav");
		// The room stays darkened until the spear is gone, then it is restored to
		// Main.colorWhite.
		Room.current.Modulate = Main.colorDark;
		for (float i = 0; i < 60; i += Main.deltaTime)
		{
			yield return null;
		}
		// The spear node appears 16 above the player and travels to an offset of (7, -10) from
		// entities[1].
		var spearEnd = Player.entity.GlobalPosition + Vector2.Up * 16;
        var spearStart = entities[1].GlobalPosition + new Vector2(7, -10);
        nodes[8].GlobalPosition = spearEnd;
		Main.Particle("SoulSplit", nodes[8].GlobalPosition);
		Audio.PlaySound("snd_break2.wav");
		for (float i = 0; i < 70; i += Main.deltaTime)
		{
			yield return null;
		}
		Audio.PlaySound("snd_spearappear_ch1.wav");
		// The loop runs to 100 but the lerp divides by 60, so the spear arrives at i = 60 and
		// holds still for the rest. At i = 30 it is halfway.
		for (float i = 0; i <= 100; i += Main.deltaTime)
		{
			nodes[8].GlobalPosition = spearEnd.Lerp(spearStart, Mathf.Min(i / 60, 1));
			yield return null;
		}
		Audio.PlaySound("snd_break2.wav");
		Main.Particle("SoulSplit", nodes[8].GlobalPosition);
		nodes[8].Visible = false;
		// TopLevel is cleared before Reparent so that, once under entities[1], the hidden spear
		// follows that entity's transform.
		nodes[8].TopLevel = false;
		nodes[8].Reparent(entities[1]);
		for (float i = 0; i < 60; i += Main.deltaTime)
		{
			yield return null;
		}
		Audio.PlaySound("snd_noise.wav");
		Room.current.Modulate = Main.colorWhite;
		for (float i = 0; i < 60; i += Main.deltaTime)
		{
			yield return null;
		}
		(nodes[9] as FightingGame).Start(true);
		// The event lasts as long as the fight, so input comes back when it ends.
		while ((nodes[9] as FightingGame).active) { yield return null; }
	}
}
