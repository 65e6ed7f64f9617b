/*
 * Runs a shop from a world object. Stock is filtered once after the scene is ready, and
 * interacting starts a coroutine stored in Main.inEvent. The coroutine fades to black and adds the
 * Shop scene under the camera. Once the shop node is gone, it turns the player, restores room
 * music and fades out.
 */
using Godot;
using Godot.Collections;
using System;
using System.Collections;
using System.Linq;

public partial class ShopCaller : Check
{
	public enum Type { Auto = -1, SchoolDW, ChujinDW1, Kokeshi, PenGuy, PenGuy2, WaffleGirl2, WaffleGirl }
	[Export] public Type sprite;
	[Export] public Type bgType = Type.Auto;
	[Export] public Type dialog = Type.Auto;
	[Export] public ShopItems[] items;
	[Export] public AudioStream music;
	[Export] public AudioStream bleep;
	[Export] public float musicPitch = 1;
	[Export] public float bleepPitch = 1;
	[Export] private Entity.Direction direction;
	[Export] public Godot.Collections.Array<int[]> talkReplacers;
	[Export] public Godot.Collections.Array<int[]> talkSetFlag;
	[Export] public SaveFile.Flags flagOnBuy = SaveFile.Flags.None;
	[Export] public SaveFile.Flags flagOnInteract = SaveFile.Flags.None;
	[Export] public bool canSell = true;
	[Export] public int returnMusic;
	public ShopItems[] available = System.Array.Empty<ShopItems>();
	private Shop shop;


	public override void _Ready()
	{
		CallDeferred(MethodName.LateStart);
	}
	public void LateStart()
	{
		var kept = items.ToList();
		// Walking from the end keeps earlier indices in kept aligned with items while entries are
		// removed; items whose needFlag is None always stay.
		for (int i = items.Length - 1; i >= 0; i--)
		{
			if (items[i].needFlag != SaveFile.Flags.None && !SaveFile.HasFlag(items[i].needFlag)) { kept.RemoveAt(i); }
		}
		available = kept.ToArray();
	}

	/// <summary>
	/// If CanDo fails, no coroutine starts, so input is handed back to the player here.
	/// </summary>
	public override void Interact() { if (CanDo()) { CallShop(); } else { Player.instance.canInput = true; } }
	public void CallShop()
	{
		Main.inEvent = Coroutine.Start(DoShop());
	}
	IEnumerator DoShop()
	{
		if (flagOnInteract != SaveFile.Flags.None) SaveFile.AddFlag(flagOnInteract);
		Party.StopMoving(true);
		CameraController.Transition(Main.colorBlack, 30, 1000);
		while (!CameraController.transitionRoutine.done) { yield return null; }
		float time = 0;
		// Counts Main.deltaTime up to 15, holding the black screen briefly before the shop
		// appears.
		while (time < 15)
		{
			yield return null;
			time += Main.deltaTime;
		}

		shop = GD.Load<PackedScene>("res://Objects/UI/Shop.tscn").Instantiate<Shop>();
		shop.SetUp(this);
		CameraController.instance.AddChild(shop);
		CameraController.Transition(Main.colorClearB, 30, 1000);
		// The loop ends once the shop is no longer a valid instance and the fade-in is done; a
		// null routine does not hold it, since null == false is false.
		while (GodotObject.IsInstanceValid(shop) || CameraController.transitionRoutine?.done == false) { yield return null; }
		Player.entity.direction = direction;
		Player.entity.UpdateAnim(true);
		time = 0;
		while (time < 15)
		{
			yield return null;
			time += Main.deltaTime;
		}

		Room.current.DoMusic(returnMusic);
		CameraController.Transition(Main.colorClearB, 30, 1000);
		while (!CameraController.transitionRoutine.done) { yield return null; }
	}
}
