/*
 * Runs the dark jail room's talk events: entry methods either show a line straight away or start a
 * coroutine with Coroutine.Start and store it in Main.inEvent. Each coroutine picks its dialogue
 * from SaveFile flags and adds flags after a scene, so the next talk takes a later branch. A line
 * is shown with TextSystem.GetText and then waited on by polling TextSystem.instance.Visible, or
 * by yielding TextSystem.Routine. The exported entities and objects arrays are scene references
 * shared by every event: objects give the spots the party walks to, and entities[2] is the figure
 * turned to face down in each Warden scene.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;

public partial class DarkJailEvents : Node, IEvent
{
    /// <summary>
    /// Slots 0 and 1 are overwritten with the player and first follower when the exposition starts;
    /// slot 2 is the battle entity passed with the Warden ID, and slot 3 plays the Pet animation.
    /// </summary>
    [Export] Entity[] entities;
    /// <summary>
    /// Only positions are read: objects[0] to objects[2] are party stand spots, and objects[3] is
    /// the petting spot.
    /// </summary>
    [Export] Node2D[] objects;

    /// <summary>
    /// Priority runs in this order: the unseen exposition, then the post-exposition lines until
    /// SchoolCheckedLock, then the day-1 end scene, then a one-time innocents line, then a repeat
    /// line. Only the two coroutine branches set Main.inEvent.
    /// </summary>
    public void WardenExposition()
    {
        //Start the first exposition.
        if(!SaveFile.HasFlag(SaveFile.Flags.WardenExposited))
            Main.inEvent = Coroutine.Start(WardenExpositionEvent());

        //The post exposition room. This continues the Warden's exposition to help them clarify what's going on.
        else if(!SaveFile.HasFlag(SaveFile.Flags.SchoolCheckedLock))
        {
            // Each one-time line adds its own flag as soon as it is shown, so the next talk falls
            // through to the following branch.
            if(SaveFile.HasFlag(SaveFile.Flags.HonvichCaptured) && !SaveFile.HasFlag(SaveFile.Flags.WardenHonvichTalk))
            {
                TextSystem.GetText("WardenCapturedHonvich");
                SaveFile.AddFlag(SaveFile.Flags.WardenHonvichTalk);
            }
            // Chained to the Honvich check above, so only one line is shown per talk; the else here
            // runs only when neither earlier line applies.
            else if(SaveFile.current.apprehended.Count > 0 && !SaveFile.HasFlag(SaveFile.Flags.WardenInnocentTalk))
            {
                TextSystem.GetText("WardenCapturedInnocents");
                SaveFile.AddFlag(SaveFile.Flags.WardenInnocentTalk);
            }
            else
                TextSystem.GetText("WardenPostEvent");
        }
        else if(!SaveFile.HasFlag(SaveFile.Flags.WardenTalkEndDay1))
            Main.inEvent = Coroutine.Start(WardenDay1EndTalk());
        else if(SaveFile.current.apprehended.Count > 0 && !SaveFile.HasFlag(SaveFile.Flags.WardenInnocentTalk))
        {
            // This shares the WardenInnocentTalk flag with the branch above, so the line shows at
            // most once across both stages.
            TextSystem.GetText("WardenCapturedInnocents");
            SaveFile.AddFlag(SaveFile.Flags.WardenInnocentTalk);
        }
        else
            TextSystem.GetText("WardenEndDay1");
    }
    
    /// <summary>
    /// Walks the party to objects[0] and then objects[1] to end facing north, shows one day-1
    /// summary, and finally sets WardenTalkEndDay1 so that WardenExposition stops starting this
    /// scene.
    /// </summary>
    IEnumerator WardenDay1EndTalk()
    {
        entities[2].LookAt(Vector2.Down, false, DiagonalMove.DownDir.None);
        // Colliders are off only for the scripted walk and come back on once Party.IsStopped
        // reports that every member has stopped.
        Party.ChangeCollider(false);
        Party.MoveTo(new Vector2[]{objects[0].GlobalPosition, objects[1].GlobalPosition}, 0.5f, true, Entity.Direction.North);
        while(!Party.IsStopped())
            yield return null;
        Party.ChangeCollider(true);

        //Note that the normal talk gets skipped if the player left school without talking to Warden.
        if(SaveFile.HasFlag(SaveFile.Flags.WeirdStart))
            TextSystem.GetText("WardenDay1Weird");
        
        else
        {
            // WeirdedOnce swaps the capture summary for an abort line, but both paths follow with
            // WardenDay1Talk2 once the first line closes.
            if(SaveFile.HasFlag(SaveFile.Flags.WeirdedOnce))
            {
                TextSystem.GetText("WardenDay1WeirdAbort");
                while(TextSystem.instance.Visible)
                    yield return null;
                TextSystem.GetText("WardenDay1Talk2");
            }

            else
            {
                // The summary key depends on the three caught flags. With only BearingCaught set,
                // the all-three check fails and the OR passes, giving WardenDay1CaptureSome; with
                // none set, the key is WardenDay1CaptureNone.
                string prompt = "";

                //If caught all 3, 2, or 1
                if(SaveFile.HasFlags(new Godot.Collections.Array<SaveFile.Flags> {SaveFile.Flags.PenniltonCaught, SaveFile.Flags.BearingCaught, SaveFile.Flags.LuncherCaught}))
                    prompt = "WardenDay1End";

                else if(SaveFile.HasFlag(SaveFile.Flags.PenniltonCaught) || SaveFile.HasFlag(SaveFile.Flags.BearingCaught) || SaveFile.HasFlag(SaveFile.Flags.LuncherCaught))
                    prompt = "WardenDay1CaptureSome";

                else
                    prompt = "WardenDay1CaptureNone";

                TextSystem.GetText(prompt);
                while(TextSystem.instance.Visible)
                    yield return null;
                TextSystem.GetText("WardenDay1Talk2");
            }
        }

        // This wait covers whichever line came last, including the WeirdStart one, so the flag and
        // the facing reset happen only after the talk closes.
        while(TextSystem.instance.Visible)
            yield return null;
        SaveFile.AddFlag(SaveFile.Flags.WardenTalkEndDay1);
        Player.instance.ResetFollowStep();
        Player.entity.LookAt(Vector2.Down, false, DiagonalMove.DownDir.None);
    }

    ///<summary>Opening event. The room is silent, and red fog covers everything.</summary>
    IEnumerator WardenExpositionEvent()
    {
        TextSystem.GetText("WardenExpositionPrompt");
        while(TextSystem.instance.Visible)
            yield return null;
        // Prompt 1 refuses and ends the event before WardenExposited is added, so the next talk
        // offers the exposition again.
        if(TextSystem.lastPrompt == 1)
        {
            TextSystem.GetText("WardenExpositionPromptRefuse");
            while(TextSystem.instance.Visible)
                yield return null;
            yield break;
        }
        Audio.ChangeMusic(null);
        // Assigning these slots lets the loop below walk the current party to objects[0] and
        // objects[1]. It needs at least one follower to be present.
        entities[0] = Player.entity; 
        entities[1] = Player.instance.followers[0];
        for(int i = 0; i < 2; i ++)
        {
            entities[i].DoAutoAlign(objects[i].GlobalPosition, 0.5f, Entity.Animations.Walk, Entity.Animations.Idle, Entity.AlignDir.Auto);
            // dirAtEnd is set on the moving state after DoAutoAlign; the wait below ends when both
            // entities' moving is null again.
            entities[i].moving.dirAtEnd = Entity.Direction.North;
            // The colliders stay disabled through the whole scene and are turned back on only near
            // the end, after WardenExposited is added.
            entities[i].collider.Disabled = true;
        }
        while(entities[0].moving != null || entities[1].moving != null)
            yield return null;
        entities[2].LookAt(Vector2.Down, false, DiagonalMove.DownDir.None);

        //Warden reacts to party in silence.
        for(float t = 0; t < 60; t += Main.deltaTime)
            yield return null;

        //Panning takes a while too.
        Coroutine panRoutine = Coroutine.Start(CameraController.Pan(entities[2].GlobalPosition + Vector2.Down * 16, 0.5f, true, 400));
        // The pan runs as its own coroutine, and this loop polls its done flag; the transitions
        // and the legend scene are waited on the same way.
        while(!panRoutine.done)
            yield return null;

        // Picks the opening line by whether the player disagreed with the Warden in an earlier
        // talk.
        if(SaveFile.current.flags.Contains(SaveFile.Flags.DisagreedWardenFirstTalk))
            TextSystem.GetText("WardenExpositionNoListenEarlier");
        else
            TextSystem.GetText("WardenExpositionListenEarlier");
        while(TextSystem.instance.Visible)
            yield return null;
        TextSystem.GetText("WardenExpositionProper1");
        while(TextSystem.instance.Visible)
            yield return null;

        //Transition to clarity -- text reads again
        CameraController.Transition(Main.colorBlack, 80);
        // Transition replaces CameraController.transitionRoutine, so this wait follows the black
        // fade that was just started.
        while(!CameraController.transitionRoutine.done)
            yield return null;

        // Each timed pause adds Main.deltaTime every frame until the sum reaches 60.
        for(float t = 0; t < 60; t += Main.deltaTime)
            yield return null;

        //Fog lifts
        Room.current.DoMusic(1);
        // The legend cut scene goes under the camera UI node, and the wait below uses the routine
        // field it exposes.
        LegendCS cs = GD.Load<PackedScene>("res://Objects/Events/LegendCS.tscn").Instantiate<LegendCS>();
        CameraController.instance.ui.AddChild(cs);

        //Wait a frame so the cut scene can begin.
        yield return null;
        while(!cs.routine.done)
            yield return null;

        //Music will restart, so give a sec and then transition back
        Audio.ChangeMusic(null, 4);
        for(float t = 0; t < 60; t += Main.deltaTime)
            yield return null;

        // Fades to Main.colorClearB over 120, undoing the black fade before the second exposition
        // line.
        CameraController.Transition(Main.colorClearB, 120);

        while(!CameraController.transitionRoutine.done)
            yield return null;

        TextSystem.GetText("WardenExpositionProper2");
        while(TextSystem.instance.Visible)
            yield return null;

        // ApprehendTutorial is added whether or not the battle is accepted. The choice on
        // WardenExpositionProper2 decides, with prompt 0 accepting.
        SaveFile.AddFlag(SaveFile.Flags.ApprehendTutorial);
        if(TextSystem.lastPrompt == 0)
        {
            // The battle gets the Warden ID with entities[2] as its entity. The frame yielded
            // after it lets the battle coroutine run a step before BattleDR.current is written to.
            Coroutine.Start(BattleDR.StartBattle(
                null, 
                true, 
                new Entity.IDs[]{Entity.IDs.Warden}, 
                new List<Entity>{entities[2]}
            ));
            yield return null;
            // Blocks command indices 0, 2 and 3 and tags the battle as the Warden tutorial, both
            // before it reports started.
            BattleDR.current.blockedCommands = new int[]{0, 2, 3};
            BattleDR.current.eventBattle = BattleDR.EventBattle.WardenTutorial;
            while(!BattleDR.current.started)
                yield return null;
            // The tutorial script is stored as the battle's busy routine. The event then waits
            // until BattleDR.current is cleared, meaning the battle has ended.
            BattleDR.current.busy = Coroutine.Start(Acts.instance.WardenTutorial(0));
            while(BattleDR.current != null)
                yield return null;
            yield return Coroutine.Wait(30);

            // Any result other than Apprehended gets the beat-up line and raises the kanakoAngry
            // value by one.
            if(BattleDR.lastResult != BattleDR.EndState.Apprehended)
            {
                TextSystem.GetText("WardenPostTutorialBeatUp");
                SaveFile.current.values[SaveFile.kanakoAngry] ++;
            }
            else
                TextSystem.GetText("WardenPostTutorial");
            while(TextSystem.instance.Visible)
                yield return null;
            SaveFile.AddFlag(SaveFile.Flags.DidApprehendTutorial); //Used for determining special dialogue for rest of day 1.
        }
        
        else
        {
            TextSystem.GetText("WardenTutorialRefused");
            while(TextSystem.instance.Visible)
                yield return null;
        }

        // Pans back to the player and yields one frame before polling done, as is done for the cut
        // scene.
        panRoutine = Coroutine.Start(CameraController.PanToObj(Player.entity));
        yield return null;
        while(!panRoutine.done)
            yield return null;

        // Reached whether or not the tutorial was played; only the refusal at the first prompt
        // skips these flags and key items.
        SaveFile.AddFlag(SaveFile.Flags.WardenExposited);
        for(int i = 0; i < 2; i ++)
            entities[i].collider.Disabled = false;

        SaveFile.AddFlag(SaveFile.Flags.MagicDoorActive);
        SaveFile.current.dwKey.Add(Items.IDs.WantedPoster);
        SaveFile.current.dwKey.Add(Items.IDs.Lasso);
        Player.instance.ResetFollowStep();
        Room.current.DoMusic(-1);
    }

    public void PenGuy()
    {
        Main.inEvent = Coroutine.Start(PenGuyLogic());
    }

    /// <summary>
    /// Before Day1End, only the day-1 line shows. After it, the first talk shows the day-2 intro,
    /// plus the debt line when PenGuyDebt is set; later talks offer service, where prompt 0 opens
    /// storage and prompt 1 calls the shop.
    /// </summary>
    IEnumerator PenGuyLogic()
    {
        if(SaveFile.HasFlag(SaveFile.Flags.Day1End))
        {
            if(!SaveFile.HasFlag(SaveFile.Flags.PenGuyTalkDay2))
            {
                TextSystem.GetText("PenGuyPrisonD2");
                SaveFile.AddFlag(SaveFile.Flags.PenGuyTalkDay2);
                // Shown once the intro line closes, so it is part of the same talk.
                if(SaveFile.HasFlag(SaveFile.Flags.PenGuyDebt))
                {
                    while(TextSystem.instance.Visible)
                        yield return null;
                    TextSystem.GetText("PenGuyPrisonDebt");
                }
            }
            else
            {
                TextSystem.GetText("PenGuyPrisonService");
                while(TextSystem.instance.Visible)
                    yield return null;
                switch(TextSystem.lastPrompt)
                {
                    case 0:
                        Node box = GD.Load<PackedScene>("res://Objects/UI/StorageMenu.tscn").Instantiate();
                        CameraController.instance.contents.AddChild(box);
                        // Held until the box closes, or the event's end would give input back under it.
                        while(IsInstanceValid(box))
                            yield return null;
                        break;
                    // Room.current.eventPointers[0] must be a ShopCaller, or the cast throws.
                    case 1: ((ShopCaller)Room.current.eventPointers[0]).CallShop(); break;
                }
            }
        }
        else
        {
            TextSystem.GetText("PenGuyPrisonD1");
        }
        
        // This final wait covers any line still open, such as the day-1 or debt line, so the
        // coroutine doesn't end while text is showing.
        while(TextSystem.instance.Visible)
            yield return null;
    }

    public void DarkJailDay2()
    {
        Main.inEvent = Coroutine.Start(Day2Warden());
    }

    /// <summary>
    /// Has three stages chosen by flag: after ChujinFountainSealed the end-of-day scene, otherwise
    /// after AxisEvent the Robotopia lines, otherwise the day-2 start. AlignParty walks the party
    /// to objects[0] through objects[2] and turns entities[2] down; in the end stage it runs on
    /// every talk, and in the others only on the first.
    /// </summary>
    IEnumerator Day2Warden()
    {
        IEnumerator AlignParty()
        {
            Party.ChangeCollider(false);
            Party.MoveTo(new Vector2[]{objects[0].GlobalPosition, objects[1].GlobalPosition, objects[2].GlobalPosition}, 0.75f, true, Entity.Direction.North);
            while(!Party.IsStopped())
                yield return null; 
            Party.ChangeCollider(true);
            entities[2].LookAt(Vector2.Down, false, DiagonalMove.DownDir.None);
            Player.instance.ResetFollowStep();
        }

        //End scene
        if(SaveFile.HasFlag(SaveFile.Flags.ChujinFountainSealed))
        {
            yield return AlignParty();
            if(!SaveFile.HasFlag(SaveFile.Flags.WardenEndDay2))
            {
                if(SaveFile.HasFlag(SaveFile.Flags.KanaAltRouteCh2))
                    yield return TextSystem.Routine("WardenDay2Alt");
                
                else
                {
                    // All three capture flags give WardenDay2GotAllCriminals, and any missing flag
                    // gives WardenDay2MissedCriminals. WardenDay2Talk follows both this line and
                    // the alternate-route line.
                    if(SaveFile.HasFlag(SaveFile.Flags.ToasterCaptured) && SaveFile.HasFlag(SaveFile.Flags.CoffeeCaptured) && SaveFile.HasFlag(SaveFile.Flags.BunBunCapture))
                        yield return TextSystem.Routine("WardenDay2GotAllCriminals");
                    else
                        yield return TextSystem.Routine("WardenDay2MissedCriminals");
                }
                
                yield return TextSystem.Routine("WardenDay2Talk");
                
                SaveFile.AddFlag(SaveFile.Flags.WardenEndDay2);
            }
            else if(SaveFile.HasFlag(SaveFile.Flags.SyrupCapture) && !SaveFile.HasFlag(SaveFile.Flags.WardenSyrupTalk))
            {
                yield return TextSystem.Routine("WardenCapturedSyrup");
                SaveFile.AddFlag(SaveFile.Flags.WardenSyrupTalk);
            }
            else if(SaveFile.current.apprehended.Count > 0 && !SaveFile.HasFlag(SaveFile.Flags.WardenInnocentTalk))
            { 
                TextSystem.GetText("WardenCapturedInnocents");
                SaveFile.AddFlag(SaveFile.Flags.WardenInnocentTalk);
            }
            else
                yield return TextSystem.Routine("WardenDay2End");
        }
        else if(SaveFile.HasFlag(SaveFile.Flags.AxisEvent))
        {
            // The alignment and WardenRobotopia play only once; later talks show WardenRobotopia2
            // wherever the party stands.
            if(!SaveFile.HasFlag(SaveFile.Flags.WardenRobotopiaTalk))
            {
                yield return AlignParty();
                TextSystem.GetText("WardenRobotopia");
                SaveFile.AddFlag(SaveFile.Flags.WardenRobotopiaTalk);
            }
            else
            {
                TextSystem.GetText("WardenRobotopia2");
            }
            while(TextSystem.instance.Visible)
                yield return null;
        }
        else
        {
            //Start of day 2 talk.
            if(!SaveFile.HasFlag(SaveFile.Flags.WardenTalkDay2))
            {
                yield return AlignParty();
                TextSystem.GetText("WardenDay2Start");
                while(TextSystem.instance.Visible)
                    yield return null;
                SaveFile.AddFlag(SaveFile.Flags.WardenTalkDay2);
            }
            else
            {
                TextSystem.GetText("WardenDay2Start2");
                while(TextSystem.instance.Visible)
                    yield return null;
            }
        }
    }

    void PetMarker()
    {
        Main.inEvent = Coroutine.Start(PetMarkerEvent());
    }

    /// <summary>
    /// Prompt 0 on MorkerD1 walks the party to objects[3] to face west and plays the Pet
    /// animations. The pose holds until Confirm is pressed, and then the collider, animation and
    /// z-order are restored.
    /// </summary>
    IEnumerator PetMarkerEvent()
    {
        yield return TextSystem.Routine("MorkerD1");

        if(TextSystem.lastPrompt == 0)
        {
            Party.ChangeCollider(false);
            Party.MoveTo(Party.GetPosFromNode(objects[3]), 0.5f, true, Entity.Direction.West);
            while(!Party.IsStopped())
                yield return null;

            Player.entity.anim.Play("Pet");
            entities[3].anim.Play("Pet");
            // ZIndex -1 draws this entity behind nodes at the default layer while the pose holds;
            // it is set back to 0 afterward.
            entities[3].ZIndex = -1;
            
            // Only a follower with the Kanako ID reacts; with none in the party, the loop changes
            // nothing.
            for(int i = 0; i < Player.instance.followers.Count; i ++)
            {
                if(Player.instance.followers[i].id == Entity.IDs.Kanako)
                {
                    Player.instance.followers[i].LookAt(Entity.Direction.East, false);
                    Player.instance.followers[i].anim.Play("HappyDiagonally");
                }
            }

            // IsActionJustPressed is true only on the frame the key goes down, so holding Confirm
            // from the earlier text doesn't end the pose.
            while(!Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
                yield return null;

            Party.ChangeCollider(true);
            entities[3].anim.Play("Idle");
            Party.LookAt(Entity.Direction.West);
            Party.UpdateAnim();
            entities[3].ZIndex = 0;
            Player.instance.ResetFollowStep();
        }
    }

    //Prison Event
    void OpenPrisonList()
    {
        Main.inEvent = Coroutine.Start(PrisonList());
    }

    /// <summary>
    /// After the PrisonList line, adds a Prison-type BattleMemory journal to the camera UI at a
    /// fixed offset; the coroutine ends without waiting for the journal.
    /// </summary>
    IEnumerator PrisonList()
    {
        yield return TextSystem.Routine("PrisonList");
        BattleMemory journal = GD.Load<PackedScene>("res://Objects/UI/BattleMemory.tscn").Instantiate<BattleMemory>();
        // type is set before AddChild, so it is in place when the node enters the tree.
        journal.type = BattleMemory.Type.Prison;
        CameraController.instance.ui.AddChild(journal);
        journal.Position = new Vector2(-142, -112);
    }

    void OpenDarkList()
    {
        Main.inEvent = Coroutine.Start(DarkList());
    }

    /// <summary>
    /// Until SchoolFountainSealed is set, only the shelf line shows. After that, this opens the
    /// same journal as PrisonList, but with type Dark.
    /// </summary>
    IEnumerator DarkList()
    {
        if(!SaveFile.HasFlag(SaveFile.Flags.SchoolFountainSealed))
        {
            yield return TextSystem.Routine("PrisonShelf");
            yield break;
        }

        yield return TextSystem.Routine("DarkList");
        BattleMemory journal = GD.Load<PackedScene>("res://Objects/UI/BattleMemory.tscn").Instantiate<BattleMemory>();
        journal.type = BattleMemory.Type.Dark;
        CameraController.instance.ui.AddChild(journal);
        journal.Position = new Vector2(-142, -112);
    }
}
