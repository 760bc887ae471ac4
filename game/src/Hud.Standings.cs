/*
 * Builds and lays out the race standings board in two forms, a desk list and a phone board, as
 * part of the Hud canvas layer. Both show the top four places when collapsed, or the top three
 * plus the viewer's own row when the viewer is fourth or lower. Each form has a button that
 * expands the board to the whole field. Each frame UpdateDesk or UpdatePhone asks DeskSpot or
 * PhoneSpot for every row's position, hides rows that get null, and passes each row a one-shot
 * snap flag set by setup, open and close. On phone, expanding raises a dimmed two-column overlay,
 * tapping a row opens a card with a follow button, and PlacePhone fits everything inside the
 * screen's safe area.
 */
using System;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class Hud : CanvasLayer
{
    void BuildDeskStandings(PanelContainer panel)
    {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 2);
        panel.AddChild(box);
        // Clipping keeps rows positioned below the height set by SizeDeskStandings from drawing
        // outside the list.
        _standings.ClipContents = true;
        box.AddChild(_standings);

        _deskAll = new Button
        {
            SizeFlagsHorizontal = Control.SizeFlags.Fill,
            Alignment = HorizontalAlignment.Left,
            Flat = true,
            CustomMinimumSize = new Vector2(0, 26f),
            TooltipText = GameText.Get("results.all-tip"),
            FocusMode = Control.FocusModeEnum.None
        };
        _deskAll.AddThemeFontOverride("font", UiTheme.Label);
        _deskAll.AddThemeFontSizeOverride("font_size", UiTheme.Sized(14));
        // All four text colour states get the same ink, so the flat button's text keeps one colour
        // when hovered, pressed or focused.
        foreach (string color in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
        {
            _deskAll.AddThemeColorOverride(color, UiTheme.Ink);
        }
        // The button toggles the state; OpenDeskField ignores calls that match the current state.
        _deskAll.Pressed += () => OpenDeskField(!_deskOpen);
        TouchTargets.Grow(_deskAll);
        box.AddChild(_deskAll);
    }

    void SetupDeskStandings()
    {
        // A new race starts collapsed, and the snap flag makes the next UpdateDesk place rows with
        // snap set.
        _deskOpen = false;
        SizeDeskStandings();
        _deskSnap = true;
    }

    void OpenDeskField(bool open)
    {
        // This path does nothing on phone, and nothing when the state is unchanged, so no sound
        // plays for a no-op.
        if (_phone || _deskOpen == open)
        {
            return;
        }
        _deskOpen = open;
        SizeDeskStandings();
        if (!open)
        {
            // Zeroing the size lets the panel shrink back to its new, smaller minimum instead of
            // keeping the expanded height.
            _standingsPanel.Size = Vector2.Zero;
        }
        _deskSnap = true;
        MenuSound.Play("pop");
    }

    void SizeDeskStandings()
    {
        // With 10 rows collapsed, shown is 4 and the height is 4*28-1=111; Math.Max keeps at least
        // one row's height when there are no rows.
        int shown = _deskOpen ? _rows.Count : Math.Min(4, _rows.Count);
        _standings.CustomMinimumSize = new Vector2(307f, Math.Max(1, shown) * 28f - 1f);
        if (_deskAll is null)
        {
            return;
        }
        // With four or fewer racers the collapsed list already shows everyone, so the button is
        // hidden.
        _deskAll.Visible = _rows.Count > 4;
        _deskAll.Text = _deskOpen
            ? GameText.Get("results.close").ToUpperInvariant()
            : GameText.Format("results.all", new KeywordArgs().Set("n", _rows.Count.ToString(), Tone.Plain)).ToUpperInvariant() + "  ›";
    }

    Vector2? DeskSpot(int racer, int place, int me, int mePlace)
    {
        if (_deskOpen)
        {
            return new Vector2(0, place * 28f);
        }
        // If the viewer is fourth or lower, only places 0-2 stay at the top and the viewer's row
        // takes the fourth slot at 84 (3*28). For example, with the viewer in place 6, places 0, 1
        // and 2 sit at 0, 28 and 56, the viewer sits at 84, and every other row gets null.
        int top = mePlace >= 4 ? 3 : 4;
        if (place < top)
        {
            return new Vector2(0, place * 28f);
        }
        if (racer != me || mePlace < 4)
        {
            return null;
        }
        return new Vector2(0, 84f);
    }

    void UpdateDesk(int me, int[] board)
    {
        // board maps racer index to zero-based place.
        int mePlace = board[me];
        bool snap = _deskSnap;
        // The flag is cleared after reading, so snap applies to one update only.
        _deskSnap = false;
        for (int i = 0; i < _rows.Count; i++)
        {
            Vector2? spot = DeskSpot(i, board[i], me, mePlace);
            _rows[i].Visible = spot.HasValue;
            // Hidden rows are parked at 112, just below the four-row area.
            _rows[i].Place(board[i], snap, spot ?? new Vector2(0, 112f));
        }
    }

    /// <summary>
    /// Reports only the phone overlay state; the desk form keeps its own flag.
    /// </summary>
    public bool FieldOpen => _allOpen;

    void BuildPhoneStandings(PanelContainer panel)
    {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 4);
        panel.AddChild(box);
        _standings.ClipContents = true;
        box.AddChild(_standings);

        _allButton = new Button
        {
            SizeFlagsHorizontal = Control.SizeFlags.Fill,
            IconAlignment = HorizontalAlignment.Left
        };
        _allButton.AddThemeFontSizeOverride("font_size", 15);
        _allButton.Pressed += () =>
        {
            if (_allOpen)
            {
                CloseField();
                return;
            }
            OpenField();
        };
        box.AddChild(_allButton);

        _dim = new ColorRect
        {
            Color = new Color(0, 0, 0, 0.5f),
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        _dim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // A tap on the dim layer closes an open card first, and closes the field only when no card
        // is shown.
        _dim.GuiInput += e =>
        {
            if (e is not InputEventMouseButton { Pressed: true })
            {
                return;
            }
            _dim.AcceptEvent();
            if (_cardShown is not null)
            {
                CloseCard();
                return;
            }
            CloseField();
        };
        _root.AddChild(_dim);

        _you = new YouCard();
        _root.AddChild(_you);
        RefitPhone();
    }

    void RefitPhone()
    {
        if (_allButton is not null)
        {
            // Dividing by _big keeps the button _tap tall on screen once the board is scaled by
            // _big; for example, a _tap of 48 and a _big of 1.5 give a minimum of 32.
            _allButton.CustomMinimumSize = new Vector2(0, MathF.Ceiling(_tap / _big));
        }
        if (_you is not null)
        {
            _you.Scale = new Vector2(_big, _big);
        }
    }

    void SetupPhoneStandings(RaceResult r)
    {
        CloseField();
        if (_allButton is not null)
        {
            ShowFieldButton();
        }
        // Collapsed height is four rows at most; with 6 racers it is 4*37-1=147.
        _standings.CustomMinimumSize = new Vector2(334f, Math.Min(4, r.Racers.Length) * 37f - 1f);
        _you?.Setup(r);
        _snapRows = true;
    }

    void ShowFieldButton()
    {
        if (_allButton is null)
        {
            return;
        }
        _allButton.Text = _allOpen
            ? GameText.Get("results.close").ToUpperInvariant()
            : GameText.Format("results.all", new KeywordArgs().Set("n", _rows.Count.ToString(), Tone.Plain)).ToUpperInvariant() + "  ›";
        _allButton.Icon = _allOpen ? UiTheme.Icon("close") : null;
    }

    void PhoneRowTapped(int racer)
    {
        // On a collapsed board the first tap only opens the field; cards open from the expanded
        // field.
        if (!_allOpen)
        {
            OpenField();
            return;
        }
        ShowCard(racer);
    }

    void OpenField()
    {
        if (_allOpen || _dim is null)
        {
            return;
        }
        _allOpen = true;
        // The panel's place in the draw order is saved so CloseField can put it back. Moving the
        // dim layer and then the panel to the end draws the panel above the dim, and both above
        // the rest of the root.
        _standingsIndex = _standingsPanel.GetIndex();
        _dim.Visible = true;
        _root.MoveChild(_dim, -1);
        _root.MoveChild(_standingsPanel, -1);
        // The field is split into two columns, with the count rounded up. For example, 7 rows give
        // 4 per column and a height of 147. The 676 width holds two columns at the 342 stride used
        // by PhoneSpot.
        int perColumn = (_rows.Count + 1) / 2;
        _standings.CustomMinimumSize = new Vector2(676f, perColumn * 37f - 1f);
        _snapRows = true;
        ShowFieldButton();
    }

    void CloseField()
    {
        // The card is closed even when the field is not open, so no card outlives the field.
        CloseCard();
        if (!_allOpen || _dim is null)
        {
            return;
        }
        _allOpen = false;
        _dim.Visible = false;
        if (_standingsIndex >= 0)
        {
            // Restores the panel's saved position in the draw order.
            _root.MoveChild(_standingsPanel, _standingsIndex);
        }
        _standings.CustomMinimumSize = new Vector2(334f, Math.Min(4, _rows.Count) * 37f - 1f);
        _standingsPanel.Size = Vector2.Zero;
        _snapRows = true;
        ShowFieldButton();
    }

    void ShowCard(int racer)
    {
        // Any open card is replaced, and an out-of-range racer opens nothing.
        CloseCard();
        if (racer < 0 || racer >= _rows.Count)
        {
            return;
        }

        var box = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Stop };
        box.AddThemeConstantOverride("separation", 8);
        box.GuiInput += e =>
        {
            if (e is not InputEventMouseButton { Pressed: true })
            {
                return;
            }
            box.AcceptEvent();
            CloseCard();
        };
        box.AddChild(_rows[racer].CardWindow(false, true));

        var follow = new Button
        {
            Text = GameText.Get("race.hud.follow").ToUpperInvariant(),
            Icon = UiTheme.Icon("follow"),
            ToggleMode = true,
            ButtonPressed = _view.Follow == racer,
            SizeFlagsHorizontal = Control.SizeFlags.Fill
        };
        // The font size is divided by _big so the text holds its size after the card is scaled,
        // with a floor of 17.
        follow.AddThemeFontSizeOverride("font_size", Math.Max(17, (int)MathF.Ceiling(_text / _big)));
        follow.Pressed += () =>
        {
            _view.SetFollow(racer);
            // Closing the field also closes this card.
            CloseField();
        };
        box.AddChild(follow);

        var scrim = new ColorRect
        {
            Color = new Color(new Color("1f2a44"), 0.45f),
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        scrim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        scrim.GuiInput += e =>
        {
            if (e is not InputEventMouseButton { Pressed: true })
            {
                return;
            }
            scrim.AcceptEvent();
            CloseCard();
        };
        // The scrim is added before the box, so the card draws above it.
        _root.AddChild(scrim);
        _root.AddChild(box);
        _cardScrim = scrim;
        _cardShown = box;
    }

    void CloseCard()
    {
        // QueueFree deletes at the end of the frame, but the fields are cleared at once so null
        // checks treat the card as closed straight away.
        _cardShown?.QueueFree();
        _cardShown = null;
        _cardScrim?.QueueFree();
        _cardScrim = null;
    }

    Vector2? PhoneSpot(int racer, int place, int me, int mePlace)
    {
        if (_allOpen)
        {
            int perColumn = (_rows.Count + 1) / 2;
            // Places fill the first column, then the second. For example, with 7 racers perColumn
            // is 4, so place 5 sits at x=342, y=37.
            return new Vector2(place / perColumn * 342f, place % perColumn * 37f);
        }
        int top = mePlace >= 4 ? 3 : 4;
        if (place < top)
        {
            return new Vector2(0, place * 37f);
        }
        if (racer != me || mePlace < 4)
        {
            return null;
        }
        // The viewer's row goes in the fourth slot, at 3*37.
        return new Vector2(0, 111f);
    }

    void UpdatePhone(Frame frame, int me, int[] board, double time)
    {
        int mePlace = board[me];
        bool snap = _snapRows;
        _snapRows = false;
        for (int i = 0; i < _rows.Count; i++)
        {
            Vector2? spot = PhoneSpot(i, board[i], me, mePlace);
            _rows[i].Visible = spot.HasValue;
            // Hidden rows are parked at 148 (4*37), just below the collapsed area.
            _rows[i].Place(board[i], snap, spot ?? new Vector2(0, 148f));
        }

        RacerFrame mine = frame.Racers[me];
        // The racer counts as done once it reports Finished or the clock reaches its recorded
        // finish time.
        bool done = mine.Action == RacerAction.Finished || time >= _result.FinishTimes[me].ToDouble();
        _you?.Show(_result.Racers[me], mine, mePlace, done, _result.FinishTimes[me].ToDouble(), me == _view.Marked);
        if (_toGo is not null)
        {
            // Remaining distance is rounded up and never negative; for example, a course length of
            // 400 at position 387.2 gives 13, and zero leaves the label empty.
            int metres = done ? 0 : (int)Math.Max(0d, Math.Ceiling(_result.Course.Length - mine.Pos.ToDouble()));
            string text = metres > 0
                ? GameText.Format("race.hud.to-go", new KeywordArgs().Set("m", metres.ToString(), Tone.Plain))
                : "";
            // The text is only assigned when it changes, so an unchanged label is left alone each
            // frame.
            if (_toGo.Text != text)
            {
                _toGo.Text = text;
            }
        }
    }

    void PlacePhone()
    {
        _safe = PhoneScreen.SafeArea(_root);
        Vector2 view = _root.Size;
        // The margins sit inside the safe area: 8 at the sides and bottom, 6 at the top.
        float left = _safe.Left + 8f;
        float right = view.X - _safe.Right - 8f;
        float top = _safe.Top + 6f;
        float bottom = view.Y - _safe.Bottom - 8f;

        _topBar.Scale = new Vector2(_big, _big);
        // The top bar is right-aligned using its scaled width.
        _topBar.Position = new Vector2(right - _topBar.Size.X * _big, top);
        float y = top;
        if (_you is not null)
        {
            _you.Position = new Vector2(left, top);
            // The board starts 6 below the scaled YouCard, or at the top when there is no card.
            y = top + _you.Size.Y * _big + 6f;
        }
        Rect2 board = new Rect2(new Vector2(left, y), _standingsPanel.Size * _big);
        // Covers the board and, when present, the YouCard together.
        _miniRect = _you is not null ? board.Merge(_you.GetGlobalRect()) : board;
        if (!_allOpen)
        {
            _standingsPanel.Scale = new Vector2(_big, _big);
            _standingsPanel.Position = board.Position;
            // The button stays one tap tall on screen, whatever the board's scale.
            if (_allButton is not null && (int)_allButton.CustomMinimumSize.Y != (int)Mathf.Ceil(_tap / _big))
            {
                RefitPhone();
            }
        }
        else
        {
            Vector2 grid = _standingsPanel.Size;
            if (grid.X > 0 && grid.Y > 0)
            {
                // The open grid is fitted into the safe area at up to 2.4 times its size. The
                // button is resized to stay _tap tall on screen, but only when off by more than
                // 1.5, so small scale changes leave it alone.
                float w = Fit(_standingsPanel, left, top, right, bottom, 2.4f);
                if (_allButton is not null && w > 0 && Mathf.Abs(_allButton.CustomMinimumSize.Y - Mathf.Ceil(_tap / w)) > 1.5f)
                {
                    _allButton.CustomMinimumSize = new Vector2(0, Mathf.Ceil(_tap / w));
                }
            }
        }
        if (_cardShown is not null)
        {
            Vector2 card = _cardShown.Size;
            if (card.X > 0 && card.Y > 0)
            {
                // The card scale stays between _text/13 and 1.25 times _big. The follow button is
                // the box's last child, so it is found by position.
                float m = Fit(_cardShown, left, top, right, bottom, _big * 1.25f, _text / 13f);
                if (_cardShown.GetChild(_cardShown.GetChildCount() - 1) is Button f
                    && (int)f.CustomMinimumSize.Y != (int)Mathf.Ceil(_tap / m))
                {
                    f.CustomMinimumSize = new Vector2(0, Mathf.Ceil(_tap / m));
                }
            }
        }
        // Controls sit at the bottom-right inside the safe area, and the setup panel sits 8 to the
        // left of them. The feed and rules panels end 8 above the controls.
        _controls.OffsetRight = -8f - _safe.Right;
        _controls.OffsetBottom = -8f - _safe.Bottom;
        _setupPanel.OffsetRight = -16f - _safe.Right - _controls.Size.X;
        _setupPanel.OffsetBottom = -8f - _safe.Bottom;
        float feedEnds = -16f - _safe.Bottom - _controls.Size.Y;
        _feedPanel.OffsetBottom = feedEnds;
        _rulesPanel.OffsetBottom = feedEnds;
        _feedPanel.OffsetRight = _rulesPanel.OffsetRight = -8f - _safe.Right;

        foreach (Control o in Overlays)
        {
            o.Size = _root.Size / _grow;
        }
    }

    /// Scales a control to fit between the given edges, no smaller than least and no
    /// larger than most, and centres it there. Returns the scale.
    static float Fit(Control c, float left, float top, float right, float bottom, float most, float least = 0)
    {
        Vector2 size = c.Size;
        // The smaller of the two fit ratios is capped by most, then raised to least, so least wins
        // if it is larger than most. For example, 600 by 400 of space for a 676 by 300 control
        // gives about 0.89.
        float s = Math.Max(least, Math.Min(most, Math.Min((right - left) / size.X, (bottom - top) / size.Y)));
        c.Scale = new Vector2(s, s);
        // The control is centred, but never placed left of or above the edges when it overflows.
        c.Position = new Vector2(Math.Max(left, (left + right - size.X * s) / 2), Math.Max(top, (top + bottom - size.Y * s) / 2));
        return s;
    }
}
