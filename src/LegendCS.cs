using System.Collections;
using Godot;

public partial class LegendCS : Sprite2D
{
	[Export]
	private Sprite2D[] sprites;

	public Coroutine routine;

	public override void _EnterTree()
	{
		// Needs at least two exported sprites, or indexing throws.
		sprites[1].Visible = false;
		Modulate = Main.colorClear;
		// Runs on every tree entry, so re-entering starts another routine; it ends with the node.
		routine = Coroutine.Start(Routine(), this);
	}

	private IEnumerator Routine()
	{
		float startTime = (float)Main.timeInSecs;
		while (startTime + 1f > (float)Main.timeInSecs)
			yield return null;

		float duration = 2f;
		int i = 0;
		
		Sprite2D sprite = sprites[0];
		sprite.Visible = true;
		sprite.Modulate = sprite.Modulate with { A = 0f };

		Sprite2D sprite2 = sprites[1];

		Color start;
		Color end;

		while (true)
		{
			startTime = (float)Main.timeInSecs;
			// Each phase lasts duration/2, so duration 2 gives one-second fades; t runs from 0
			// toward 1 and never reaches 1 inside the loop.
			while (startTime + duration/2f > (float)Main.timeInSecs)
			{
				float t = ((float)Main.timeInSecs - startTime)/(duration/2);
				start = sprite.Modulate;
				start.A = t;
				sprite.Modulate = start;
				yield return null;
			}
			// The loop exits with alpha just below 1, so it is pinned here.
			sprite.Modulate = sprite.Modulate with { A = 1f };
				
			if (i == 0)
			{
				sprite2.Visible = true;
				sprite2.Modulate = sprite2.Modulate with { A = 0f };
			}
			else
			{
				sprite.Visible = true;
				sprite.Modulate = sprite.Modulate with { A = 0f };
			}

			startTime = (float)Main.timeInSecs;
			while (startTime + duration/2f > (float)Main.timeInSecs)
			{
				float t = ((float)Main.timeInSecs - startTime)/(duration/2);
				end = sprite.Modulate;
				end.A = 1f - t;
				sprite.Modulate = end;
					
				if (i == 0)
				{
					start = sprite2.Modulate;
					start.A = t;
					sprite2.Modulate = start;
				}
				else
				{
					start = sprite.Modulate;
					start.A = t;
					sprite.Modulate = start;
					end = sprite2.Modulate;
					end.A = 1f - t;
					sprite2.Modulate = end;
				}
				yield return null;
			}
				
			if (i == 0)
			{
				sprite.Visible = false;
				sprite.Modulate = sprite.Modulate with { A = 0f };
			}
			else
			{
				sprite2.Visible = false;
				sprite2.Modulate = sprite2.Modulate with { A = 0f };
			}
			
			// Toggles between 0 and 1 to choose which branch runs on the next pass.
			i = 1 - i;
			yield return null;
		}
	}
}
