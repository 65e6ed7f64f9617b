/*
 * Gives the contents of a chest once per save flag. Interacting starts a coroutine that stops the
 * party, shows the found message, waits for the text box to close, then adds the goods only if
 * that inventory has room. On success it sets the flag and raises OnItemGet after the last message
 * closes; if the inventory is full, the closed sprite returns and the flag stays unset, so the
 * chest can be opened again.
 */
using Godot;
using System;
using System.Collections;

public partial class ItemChest : StaticBody2D, Interacteable
{
    /// <summary>
    /// Indexed by the integer value of Items.Type, so the order must match that enum.
    /// </summary>
    private static readonly string[] inventoryNames = new string[]
    {
        Texts.common[41], //Normal
		Texts.common[34], //Key
		Texts.common[42], //Weapon
		Texts.common[43], //Equip
		Texts.common[12], //Money
		Texts.common[41], //LightWorld
		Texts.common[119], //Storage
		Texts.common[41], //DarkWorld
    };
    [Export] private Texture2D[] tex;
    [Export] private Sprite2D sprite;
    [Export] private SaveFile.Flags flag;
    [Export] private Items.IDs item;
    [Export] private AudioStream sound;
    [Export] private int qtd = 1;
    [Export] private int mesID;
    [Export] private Items.Type invType;

    public override void _EnterTree()
    {
        // tex[1] is the opened sprite, so tex needs at least two entries.
        if (SaveFile.current.flags.Contains(flag) && sprite != null) sprite.Texture = tex[1];
    }

    public void Interact() => Main.inEvent = Coroutine.Start(AddItem());
    private IEnumerator AddItem()
    {
        Party.StopMoving();
        bool emit = false;

        if (SaveFile.current.flags.Contains(flag))
        {
            TextSystem.GetText("EmptyChest");
        }
        else
        {
            Audio.PlaySound(sound);
            if (sprite != null) sprite.Texture = tex[1];
            string addStr = invType == Items.Type.Money ? qtd.ToString() + " " + Texts.common[12] : Texts.items[item].name;
            TextSystem.SingleText(new Texts.TextBlock[]
            {
                new Texts.TextBlock
                {
                    text = Texts.common[mesID].Replace("@BREAK@", "\n")
                    .Replace("@@", "\n" + "  [color=yellow]" + addStr
                    + (invType == Items.Type.Money ? "" : qtd > 1 ? " x" + qtd.ToString() : "")),
                }
            });
            while (TextSystem.instance.Visible) yield return null;
            if (!Items.CheckFull(invType))
            {
                if (invType != Items.Type.Money)
                {
                    TextSystem.SingleText(new Texts.TextBlock[] { new Texts.TextBlock { text = Texts.common[2].Replace("@BREAK@", "\n").Replace("@@", inventoryNames[(int)invType]) } });
                    for (int i = 0; i < qtd; i++)
                    {
                        // Fullness is checked again on each pass, so a stack can be added only in
                        // part, yet the flag is still set.
                        if (!Items.CheckFull(invType)) Items.AddItem(item, invType);
                    }
                }
                else
                {
                    // Capped at 9999, so 9995 plus 10 gives 9999.
                    SaveFile.current.dollars = Mathf.Clamp(SaveFile.current.dollars + qtd, 0, 9999);

                }
                SaveFile.current.flags.Add(flag);
                emit = true;
            }
            else
            {
                TextSystem.SingleText(new Texts.TextBlock[] { new Texts.TextBlock { text = Texts.common[33] } });
                if (sprite != null) sprite.Texture = tex[0];
            }
        }
        while (TextSystem.instance.Visible) yield return null;
        if (emit) EmitSignal(SignalName.OnItemGet);
    }
    [Signal] public delegate void OnItemGetEventHandler();

}
