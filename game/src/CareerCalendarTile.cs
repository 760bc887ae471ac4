using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// One week on the calendar: the race it holds and how the horse fits it.
/// </summary>
public partial class CareerCalendarTile : PanelContainer
{
   /// <summary>Raised when this tile is tapped.</summary>
   public event Action<CareerCalendarTile> Tapped;

   public CareerCalendarPanel Calendar;
   public CalendarTurn Turn;
   public CalendarSlot Slot;
   bool _down;
   bool _hot;
   bool _told;
   ulong _downMs;
   Panel _flash;
   VBoxContainer _body;

   /// <summary>A press held long enough, and not turned into a drag, pops the tile's tip.</summary>
   public override void _Process(double delta)
   {
      // The tip pops once a press has been held 500 ms or more; a press that becomes a drag, or
      // one whose tip already showed, never pops it.
      if (!_down || _told || Calendar.Dragged || Time.GetTicksMsec() - _downMs < 500) return;
      _told = true;
      // Processing is only needed while a press is held, so it stops as soon as the tip is shown.
      SetProcess(false);
      CareerRankLook.PopTip(this);
   }

   public override void _Ready()
   {
      // Processing starts off and is turned on only by a left press, which keeps idle tiles from
      // polling the clock.
      SetProcess(false);
      MouseFilter = MouseFilterEnum.Stop;
      FocusMode = FocusModeEnum.All;
      CustomMinimumSize = new Vector2(0, CareerTheme.Phone ? Mathf.CeilToInt(CareerTheme.TapFloor * 44 / 44f) : 48);
      MouseEntered += () => Hot(on: true);
      // Leaving with the mouse keeps the highlight if the tile still has focus, so hover and focus
      // share one lit state.
      MouseExited += () => Hot(HasFocus());
      FocusEntered += () => Hot(on: true);
      FocusExited += () => Hot(on: false);
   }

   void Hot(bool on)
   {
      // Restyling builds a new stylebox, so it runs only when the lit state actually changes.
      if (_hot == on) return;
      _hot = on;
      Restyle();
   }

   /// <summary>Whether the body is up, so the calendar knows which tiles still need building as it scrolls them on.</summary>
   public bool Built => _body != null;

   /// <summary>Builds the tile's body from the slot, replacing any body built before.</summary>
   public void Bind()
   {
      // Bind can run again on a built tile; the old body and flash are freed first so the new ones
      // do not stack on them.
      _body?.QueueFree();
      _flash?.QueueFree();
      CalendarSlot slot = Slot;
      CareerRun run = Calendar.Run;

      MarginContainer pad = new() { MouseFilter = MouseFilterEnum.Ignore };
      // A planned race's left margin is 16 rather than 10, leaving room for the 10-wide accent
      // edge Restyle draws on that side.
      foreach ((string side, int size) in new[] { ("left", slot.Planned ? 16 : 10), ("right", 8), ("top", 6), ("bottom", 7) })
         pad.AddThemeConstantOverride("margin_" + side, size);
      AddChild(pad);

      VBoxContainer body = _body = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
      body.AddThemeConstantOverride("separation", 1);
      pad.AddChild(body);

      // The first line is what the tile is: the race's own grade badge and its name.
      HBoxContainer head = new() { MouseFilter = MouseFilterEnum.Ignore };
      head.AddThemeConstantOverride("separation", 7);
      body.AddChild(head);
      (Color ground, Color ink) = CareerRacePicker.TierColors(slot.Tier);
      PanelContainer badge = CareerTheme.Chip(CareerShown.Shown(slot.Tier).ToUpperInvariant(), ground, 13, ink, 6);
      badge.SizeFlagsVertical = SizeFlags.ShrinkCenter;
      head.AddChild(Calendar.Info(badge, CareerPlanWords.Grade(run, slot)));
      Label name = CareerTheme.Text(CareerShown.Shown(slot.Race), CareerTheme.Label, 17);
      name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
      name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
      name.ClipText = true;
      head.AddChild(name);

      // The course's shape: the arrow pointing in the run's own direction, then its name and ground.
      HBoxContainer shape = new() { MouseFilter = MouseFilterEnum.Ignore };
      shape.AddThemeConstantOverride("separation", 4);
      body.AddChild(shape);
      shape.AddChild(Calendar.Info(CareerTurns.Arrow(slot.Course, 14), CourseWords.Line(slot.Course)));
      Label venue = CareerTheme.Text(GameText.Name(slot.Course) + " · " + slot.Venue.Ground, CareerTheme.LabelSemi, 14, CareerTheme.Muted)
      ;
      venue.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
      venue.ClipText = true;
      venue.SizeFlagsHorizontal = SizeFlags.ExpandFill;
      shape.AddChild(venue);

      // Then the horse's fit with it: ground and distance.
      HBoxContainer marks = new() { MouseFilter = MouseFilterEnum.Ignore };
      marks.AddThemeConstantOverride("separation", 12);
      body.AddChild(marks);
      SegmentKind ground1 = CareerField.AptitudeKind(slot.Course);
      marks.AddChild(Calendar.Info(Letter(PaddockText.KindWord(ground1).ToUpperInvariant(), slot.Aptitude), CareerPlanWords.Ground(run, slot, ground1)));
      marks.AddChild(Calendar.Info(Letter(CareerScreenWords.Distance(slot.Course.DistanceClass).ToUpperInvariant(), slot.Distance), CareerPlanWords.Distance(run, slot)));

      // The note row holds goals, plan, titles and result; it is added only if something went into
      // it and freed otherwise.
      HFlowContainer note = new() { MouseFilter = MouseFilterEnum.Ignore };
      note.AddThemeConstantOverride("h_separation", 6);
      note.AddThemeConstantOverride("v_separation", 2);
      if (slot.Race.Own != null)
      {
         note.AddChild(Calendar.Info(CareerOwnGoalLook.Chip(run, slot.Race, need: true, 13, 7), GameText.Format("calendar.tile.own-tip", new KeywordArgs().Set("why", CareerOwnGoalLook.Why(run, slot.Race)).Set("need", slot.Race.NeedText))));
      }
      else if (slot.Race.Goal)
      {
         // The goal's chip carries what the goal still needs.
         note.AddChild(Calendar.Info(CareerTheme.Chip(GameText.Format("calendar.tile.goal-chip", new KeywordArgs().Set("need", slot.Race.NeedText.ToUpperInvariant())), CareerTheme.Gem, 13, null, 7), GameText.Format("calendar.tile.goal-tip", new KeywordArgs().Set("need", slot.Race.NeedText))));
      }
      if (slot.Planned) note.AddChild(Calendar.Info(CareerTheme.Chip(GameText.Get("calendar.tile.planned"), CareerTheme.Accent, 13, CareerTheme.OnAccent, 7), GameText.Get("calendar.tile.planned-tip")));
      // Titles are shown only for weeks still to come, since a past race no longer counts towards
      // anything.
      if (!Turn.Past)
      {
         IReadOnlyList<TitleStanding> titles = Calendar.TitlesAt(slot.Race);
         if (titles != null && titles.Count > 0)
         {
            // The titles this race still counts towards.
            HBoxContainer carries = new();
            carries.AddThemeConstantOverride("separation", 3);
            carries.AddChild(new CareerTitleIcon {
               CustomMinimumSize = new Vector2(13, 17),
               SizeFlagsVertical = SizeFlags.ShrinkCenter
            });
            Label carried = CareerTheme.Text(GameText.Format("calendar.tile.titles", titles.Count), CareerTheme.Label, 13, CareerTheme.Readable(CareerTitleLook.Gold));
            carried.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            carries.AddChild(carried);
            note.AddChild(Calendar.Info(carries, CareerPlanWords.Titles(titles)));
         }
      }
      // A run race shows its placing in place of any gate, so a gate is listed only for races not
      // yet run.
      if (slot.Ran is RaceRecord ran)
         note.AddChild(CareerTheme.Chip(ran.Placing == 1 ? GameText.Get("calendar.tile.won") : GameText.Format("calendar.tile.ran", new KeywordArgs().Set("ordinal", GameText.Ordinal(ran.Placing).ToUpperInvariant())),
                                        ran.Placing == 1 ? CareerTheme.Good : CareerTheme.FrameMid, 13, null, 7));
      else if (slot.Gate is RaceGate g)
         note.AddChild(Calendar.Info(CareerTheme.Text(g.Text, CareerTheme.Label, 14, CareerTheme.Readable(CareerTheme.Bad)), CareerPlanWords.Gate(slot, g)));
      if (note.GetChildCount() > 0) body.AddChild(note);
      else note.QueueFree();

      TooltipText = CareerRankLook.Wrap(CareerPlanWords.Tile(run, slot, Turn), 62);
      // The flash panel starts fully transparent and is added last, so it lies over the body and
      // only shows when Flash fades it in.
      _flash = new Panel { MouseFilter = MouseFilterEnum.Ignore, Modulate = new Color(1, 1, 1, 0) };
      StyleBoxFlat lit = new() { BgColor = new Color(CareerTheme.Accent, 0.45f), AntiAliasing = true };
      lit.SetCornerRadiusAll(CareerTheme.Skin.Radius - 2);
      _flash.AddThemeStyleboxOverride("panel", lit);
      AddChild(_flash);

      // Past weeks and goal races cannot be changed, so they show no pointing hand.
      MouseDefaultCursorShape = Turn.Past || slot.Race.Goal ? CursorShape.Arrow : CursorShape.PointingHand;
      // Restyle runs after the slot is set, because the border depends on whether the race is a
      // goal or planned.
      Restyle();
   }

   /// <summary>A caption beside the grade letter it labels.</summary>
   static Control Letter(string caption, Grade g)
   {
      HBoxContainer lr = new() { MouseFilter = MouseFilterEnum.Ignore };
      lr.AddThemeConstantOverride("separation", 5);
      Label cap = CareerTheme.Text(caption, CareerTheme.Label, 13, CareerTheme.Muted);
      cap.SizeFlagsVertical = SizeFlags.ShrinkCenter;
      lr.AddChild(cap);
      lr.AddChild(CareerTheme.Text(g.ToString(), CareerTheme.Display, 22, PaddockText.GradeInk(g)));
      return lr;
   }

   /// <summary>The tile's own look, set apart from the cells around it.</summary>
   void Restyle()
   {
      StyleBoxFlat box = new() { BgColor = CareerTheme.WindowFill, AntiAliasing = true };
      // The corner radius is kept at 4 or more, so a skin radius of 4 still gives 4 rather than 2.
      box.SetCornerRadiusAll(System.Math.Max(4, CareerTheme.Skin.Radius - 2));
      box.SetContentMarginAll(0);
      if (Slot?.Race.Goal ?? false)
      {
         box.BorderColor = Slot.Race.Own != null ? CareerOwnGoalLook.Color(Calendar.Run, Slot.Race) : CareerTheme.Gem;
         box.SetBorderWidthAll(3);
         box.BgColor = CareerTheme.WindowFill.Lerp(CareerTheme.Gem, CareerTheme.Skin.Light ? 0.12f : 0.10f);
      }
      // A planned goal keeps the goal's 3-wide border on top, right and bottom and takes the
      // accent colour with a 10-wide left edge.
      if (Slot?.Planned ?? false)
      {
         // A planned race gets a thick accent edge on the left.
         box.BorderColor = CareerTheme.Accent;
         box.BorderWidthLeft = 10;
         // A planned race that is not a goal gets a 2-wide edge on the other three sides.
         if (!Slot.Race.Goal) box.BorderWidthTop = box.BorderWidthRight = box.BorderWidthBottom = 2;
      }
      if (_hot)
      {
         box.ShadowColor = new Color(CareerTheme.Accent, 0.65f);
         box.ShadowSize = 10;
         // Planned and goal tiles keep their own border on hover.
         if (Slot?.Planned != true && Slot?.Race.Goal != true)
         {
            box.BorderColor = CareerTheme.Accent;
            box.SetBorderWidthAll(3);
         }
      }
      else if (CareerTheme.Skin.Shadow > 0)
      {
         box.ShadowColor = new Color(0, 0, 0, CareerTheme.Skin.Light ? 0.12f : 0.4f);
         // The resting shadow is half the skin's shadow and at least 2: a skin shadow of 6 gives
         // 3, one of 2 gives 2.
         box.ShadowSize = System.Math.Max(2, CareerTheme.Skin.Shadow / 2);
         box.ShadowOffset = new Vector2(0, 2);
      }
      AddThemeStyleboxOverride("panel", box);
   }

   /// <summary>Briefly lights the tile, so a newly placed race stands out.</summary>
   public void Flash()
   {
      // Before the first Bind there is no flash panel, so a flash then does nothing.
      if (_flash == null) return;
      _flash.Modulate = Colors.White;
      // The tint snaps to full and fades its alpha to zero over 0.45 seconds.
      CreateTween().TweenProperty(_flash, "modulate:a", 0f, 0.45).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
   }

   public override void _GuiInput(InputEvent e)
   {
      if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
      {
         if (mb.Pressed)
         {
            // Focus is let go right after the press, so a tap leaves no focus ring behind.
            _down = true;
            _told = false;
            _downMs = Time.GetTicksMsec();
            SetProcess(true);
            // The release is deferred so it runs after the press has given the tile focus.
            CallDeferred(MethodName.ReleaseFocus);
         }
         else if (_down)
         {
            _down = false;
            SetProcess(false);
            // A drag is scrolling, not choosing.
            if (!_told && !Calendar.Dragged && new Rect2(Vector2.Zero, Size).HasPoint(mb.Position))
               Tapped?.Invoke(this);
         }
         // Every left press and release is taken here, so it does not reach the calendar behind
         // the tile.
         AcceptEvent();
      }
      else if (e.IsActionPressed("ui_accept"))
      {
         AcceptEvent();
         Tapped?.Invoke(this);
      }
   }
}
