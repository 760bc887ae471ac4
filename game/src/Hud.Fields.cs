/*
 * Holds the race HUD's shared state: node references for titles, callouts, panels and option
 * toggles, plus board arrays and flags that the class's other parts read and write. References
 * start as null! only to quiet nullable checks, so each must be assigned before use.
 */
using Godot;
using System;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>On-screen controls and titles over the race board.</summary>
public partial class Hud : CanvasLayer
{
	RaceView _view = null!;
	Label _clock = null!, _weather = null!;
	CourseMap _map = null!;
	SignatureCutIns _cutIns = null!;
	AbilityCallouts _callouts = null!;
	EffectBadges _badges = null!;
	MoveCallout _move = null!;
	ChargeCallout _charge = null!;
	/// <summary>
	/// Both arrays start with zero length, so loops over them do nothing until they are filled.
	/// </summary>
	int[] _board = Array.Empty<int>(), _boardRank = Array.Empty<int>();
	IntroCard _intro = null!;
	Control _standings = null!;
	VBoxContainer _feed = null!;
	ResultsPanel _results = null!;
	PanelContainer _topBar = null!, _standingsPanel = null!, _feedPanel = null!, _controls = null!, _rulesPanel = null!;
	OptionButton _courses = null!;
	LineEdit _seed = null!;
	Button _pause = null!, _rules = null!, _camera = null!, _restart = null!, _followYours = null!;
	HBoxContainer _speeds = null!;
	CheckBox _duels = null!, _latePacing = null!, _moves = null!, _skills = null!, _items = null!;
	CheckBox _abilities = null!, _corners = null!, _struggles = null!, _obstacles = null!;
	CheckBox _signatures = null!, _plans = null!, _terrains = null!, _itemAbilities = null!;
	CheckBox _pressure = null!, _cornerSkills = null!, _fieldMoves = null!, _regrowth = null!;
	CheckBox _itemClause = null!;
	bool _resultsShown, _phone;
	int _tap = -1, _text = -1;
	static readonly float[] Speeds = { 1f, 2f, 4f, 8f };
	public static readonly Color ShinyGold = new("f6e05e");
	/// <summary>
	/// With no Cutaway the ?. chain yields null, and null != true holds, so only a cutaway that
	/// takes i hides a shown signature.
	/// </summary>
	bool SignatureShown(int i) => _view.ShowsSignature(i) && _view.Cutaway?.Takes(i) != true;
}
