/*
 * Shows a scrolling window of up to maxItems options, moving a soul cursor and scroll bar with the
 * up and down keys, emitting Scrolled on each move and Selected on confirm. listlow holds the last
 * visible index, so rows run from lowest to listlow; SetUp or ResetCursor seeds it, and Scroll
 * defers UpdateCursor and Update until the window has shifted.
 */
using Godot;

public partial class GenericList : RichTextLabel
{
	/// <summary>
	/// With maxItems 6 and listlow 0 this gives 5, the seed for the last visible row.
	/// </summary>
	private int listmax => listlow + maxItems - 1;
	/// <summary>
	/// First visible index: listlow 7 with 6 rows gives 2.
	/// </summary>
	private int lowest => listlow - maxItems + 1;
	public string[] options;
	[Export] public int maxItems = 6;
	public int current;
	private float hold;
	private bool started;
	private int listlow;
	[Export] public Sprite2D soul;
	[Export] public ScrollBar scrollBar;
	[Export] public RichTextLabel label;
	private float holding;
	private float delay;

	public override void _Ready()
	{
		ScrollActive = false;
		AutowrapMode = TextServer.AutowrapMode.Off;
		// Deferred so options assigned right after entering the tree are seen.
		CallDeferred(MethodName.SetUp);
	}
	
	public void SetUp()
	{
		if (options == null)
		{
			return;
		}
		
		// Fewer options than rows shrink the window, so lowest starts at 0.
		if (maxItems > options.Length)
		{
			maxItems = options.Length;
		}
		DWMenu.SetSoul(soul);
		
		listlow = 0;
		listlow = listmax;
	
		Update();
	}

	public void Update()
	{
		if (options == null)
		{
			Visible = false;
			return;
		}
		DWMenu.UpdateEquipListCurrent(ref listlow, this, ref options, maxItems);
		scrollBar.max = options.Length;
		scrollBar.current = current;
		
		scrollBar.Visible = options.Length > maxItems;
	}

	public override void _Process(double delta)
	{
		if (options == null || !Visible)
		{
			return;
		}
		
		if (delay > 0)
		{
			delay-=Main.deltaTime;
		}
		
		if (Input.IsActionJustPressed(Main.keys[0]))
		{
			if (current > 0)
			{
				const int dir = -1;
				Scroll(dir);
				
				if (lowest > current)
				{
					listlow--;
				}
			}
		}
		else if (Input.IsActionJustPressed(Main.keys[1]))
		{
			if (current < options.Length)
			{
				const int dir = 1;
				Scroll(dir);
				
				// Scroll has already moved current, so stepping past the last visible row shifts
				// the window by one.
				if (listlow < current)
				{
					listlow++;
				}
			}
		}
		else if (Input.IsActionPressed(Main.keys[0]))
		{
			holding += Main.deltaTime;
			// Held keys repeat once holding passes 30 units, then every 10.
			if (holding > 30 && delay <= 0)
			{
				if (current > 0)
				{
					const int dir = -1;
					Scroll(dir);
					
					if (lowest > current)
					{
						listlow--;
					}

					delay = 10;
				}
			}
		}
		else if (Input.IsActionPressed(Main.keys[1]))
		{
			holding += Main.deltaTime;
			if (holding > 30 && delay <= 0)
			{
				if (current < options.Length)
				{
					const int dir = 1;
					Scroll(dir);
					
					if (listlow < current)
					{
						listlow++;
					}

					delay = 10;
				}
			}
		}
		else
		{
			if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
			{
				Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
				EmitSignal(SignalName.Selected);
			}
			else
			{
				holding = 0;
				delay = 0;
			}
		}
	}

	public void ResetCursor()
	{
		current = 0;
		listlow = 0;
		listlow = listmax;

		UpdateCursor();
	}

	void Scroll(in int amt)
	{
		Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
		current = Mathf.Clamp(current + amt, 0, options.Length - 1);

		EmitSignal(SignalName.Scrolled);
		CallDeferred(MethodName.UpdateCursor);
		CallDeferred(MethodName.Update);
	}

	void UpdateCursor()
	{
		if (current <= listlow && (current >= listlow - maxItems - 1))
		{
			// Rows are 15 apart: current 7 with lowest 2 puts the soul at y 83.
			soul.Position = new Vector2(-8, 8 + 15 * (current - lowest));
		}

		scrollBar.current = current;
	}

	[Signal]
	public delegate void ScrolledEventHandler();
	[Signal]
	public delegate void SelectedEventHandler();
}
