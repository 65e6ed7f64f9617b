/*
 * Alternates two legend sprites in an endless, timed cross-fade driven by a coroutine started on
 * tree entry. _EnterTree hides the second sprite and sets this node's own tint, then Routine waits
 * one second and loops forever. Each frame it reads Main.timeInSecs to compute alpha values. The
 * counter i picks which sprite fades in, and which one is hidden at the end of each pass.
 */
using System.Collections;
using Godot;

public partial class LegendCS : Sprite2D
{
	[Export]
	private Sprite2D[] sprites;

	public Coroutine routine;

	public override void _EnterTree()
	{
		sprites[1].Visible = false;
		Modulate = Main.colorClear;
		// Runs on every tree entry, so re-entering starts another routine; it ends with the node.
		routine = Coroutine.Start(Routine(), this);
	}

	private IEnumerator Routine()
	{
		// Waits one second of Main time before any fading begins.
		float startTime = (float)Main.timeInSecs;
		while (startTime + 1f > (float)Main.timeInSecs)
			yield return null;

		float duration = 2f;
		int i = 0;
		
		Sprite2D firstSprite = sprites[0];
		firstSprite.Visible = true;
		firstSprite.Modulate = firstSprite.Modulate with { A = 0f };

		Sprite2D secondSprite = sprites[1];

		Color start;
		Color end;

		while (true)
		{
			startTime = (float)Main.timeInSecs;
			while (startTime + duration/2f > (float)Main.timeInSecs)
			{
				// Progress runs over half of duration, so 0.5 s into a 1 s phase gives t = 0.5.
				float t = ((float)Main.timeInSecs - startTime)/(duration/2);
				start = firstSprite.Modulate;
				start.A = t;
				firstSprite.Modulate = start;
				yield return null;
			}
			// The loop exits before t reaches 1, so full alpha is set here.
			firstSprite.Modulate = firstSprite.Modulate with { A = 1f };
				
			if (i == 0)
			{
				secondSprite.Visible = true;
				secondSprite.Modulate = secondSprite.Modulate with { A = 0f };
			}
			else
			{
				firstSprite.Visible = true;
				firstSprite.Modulate = firstSprite.Modulate with { A = 0f };
			}

			startTime = (float)Main.timeInSecs;
			while (startTime + duration/2f > (float)Main.timeInSecs)
			{
				float t = ((float)Main.timeInSecs - startTime)/(duration/2);
				end = firstSprite.Modulate;
				end.A = 1f - t;
				firstSprite.Modulate = end;
					
				if (i == 0)
				{
					start = secondSprite.Modulate;
					start.A = t;
					secondSprite.Modulate = start;
				}
				else
				{
					start = firstSprite.Modulate;
					start.A = t;
					firstSprite.Modulate = start;
					end = secondSprite.Modulate;
					end.A = 1f - t;
					secondSprite.Modulate = end;
				}
				yield return null;
			}
				
			if (i == 0)
			{
				firstSprite.Visible = false;
				firstSprite.Modulate = firstSprite.Modulate with { A = 0f };
			}
			else
			{
				secondSprite.Visible = false;
				secondSprite.Modulate = secondSprite.Modulate with { A = 0f };
			}
			
			// Flips i between 0 and 1, so the two cross-fade branches take turns on alternate
			// passes.
			i = 1 - i;
			yield return null;
		}
	}
}
