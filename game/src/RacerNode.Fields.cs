/*
 * Holds the state of a partial Godot Node2D class: sprite and canvas references, numbers, flags
 * and strings, with no logic beyond one property. Many fields are public, so outside code can read
 * and write them directly. The private ones are reachable only from RacerNode's own members,
 * across all of its partial declarations. Reference fields start as null and value fields at their
 * defaults until assigned, except _submerged. The Speed property forwards to _speed.
 */
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Design;
using TorsaTec.Sim;
using System;
using System.Linq;

namespace TorsaTec.Game
{
	/// <summary>
	/// One Pokemon in a race: a Godot node holding the racer's own state.
	/// </summary>
	public partial class RacerNode : Node2D
	{
		/// <summary>
		/// Reference fields such as this one start as null, so code that touches them has to run
		/// after they are assigned.
		/// </summary>
		private Sprite2D _sprite;
		public Node2D Body;                     // everything that bobs and spins together
		private Sprite2D _speedLines;
		public Sprite2D _afterimages;
		private Sprite2D _aura;
		private Sprite2D _front;
		private Sprite2D _flareFront;
	public int _abilityKind;
	public bool _flareRepeat;
	public Color AbilityColor;
	public Color Color;
	private Sprite2D _tag;
		private float _tagLift;                 // continuous pixels above the racer's top
		private float _tagAt;                   // when this name tag crossed over
		private float _shadowDy;                // nameplate drop from height
		private bool _shadow;
		public bool Selected;
		public float Waited;
		public float Lane;
		public float Depth;
		public float RoundShadow;
		public bool Passing;
		private int _action;
		private int _rank;
		private bool _ghost;
		/// <summary>
		/// _facing and the public Facing are two separate fields, and nothing here ties one to the
		/// other, so setting one leaves the other unchanged.
		/// </summary>
		private int _facing;
		public int Facing;                      // the body's flip sign

		/// <summary>
		/// Outside code can read Back, but only RacerNode's own members, in any of its partial
		/// parts, can assign it.
		/// </summary>
		public bool Back { get; private set; }
		private Vector2 _heading;
		private float _drift;
		private float _speed;
		/// <summary>
		/// Starts at 1 rather than the default 0, and it is the only field here given an initial
		/// value.
		/// </summary>
		private float _submerged = 1f;
		private float _headY, _footY;            // tallest point / ankle placement
		private float _flare;
		public string _signature;
	private float _signatureAge;
	private float _signatureScale;
		public bool _signatureStar;
		private string _spell;
		private float _spellAge;
		private float _spellLeft;
		private float _spellScale;
		private float _moveAge;
		private string _hitType;
		private float _hitAge;
		private float _shrugAge;
		private int _status;
		private float _statusAge;
		private float _statAge;
		private float _fired;
		private float _calm;
		private float _spurt;
		private float _wind;
		private float _gust;
		private string _power;
		private float _powerAge;
		private bool _tired;
		private bool _swimming;
		private float _hop;
		private float _hopHeight;
		private float _phase, _t;
		private bool _onAlt;
		public bool Flier;
		private float _cheer;
		private float _cheerAt;
		public bool SpurtMoving;
		public float SpurtGap;

		public Rect2 Bounds;
		public Vector2 Badge;

		private float _duelAge;
		private CanvasItem _duelLayer, _clashLayer;

		public float FinishedAt;

		public int Place;

		public bool Spent;

		public bool PullingUp;
		/// <summary>
		/// Ghost is distinct from the private _ghost, and each holds its own value.
		/// </summary>
		public bool Ghost;
		private string _tagText;
		private string _item;
		private float _pop;
		private Sprite2D _ghostLine;
		private float _itemAge;
		private bool _balloon;
		private Node2D _balloonLayer;
		public float ItemTop;
		public float BalloonLift;
		public Vector2 BalloonBase;
		public Vector2 BalloonAt;
		private float _angry;
		private float _angryFade;
		private float _shock;
		private float _gap;
	private Node2D _markLayer;
		public bool ShockShowing;
		public float MarkTop;
		private float _passiveAge;
		private float _passiveFade;
		private bool _passiveOnset;
		/// <summary>
		/// These five canvas references are declared together, and all are null until assigned.
		/// </summary>
		private CanvasItem _pxUnder, _pxBack, _pxBody, _pxFront, _pxOver;
		/// <summary>
		/// The array is null, not empty, until assigned, so reading its Length before then throws.
		/// </summary>
		private CanvasItem[] _canvases;
		private CanvasItem _own;
		private CanvasItem _frontFx;
		private int _pixelLayers;
		private Node2D _fx;
		private float _plan;
		public float PlanHop;
		public float EmoteRaise;
		public float PlanTop;
		private bool _rare;
		private Node2D _shine, _glint, _burst;
		public Rect2I SpriteRegion;

		private bool _castShowing;
		private bool _sigDig;
		public Vector2 ScreenTop;
		private CanvasItem _skillLayer;
		private ShaderMaterial _skinMaterial;
		private Node2D _skinLayer;
		private float _skinAt;
		public String SkinPose;
		public bool FacesLeft;
		private int _skinFrame;
		private bool _skinStanding;
	public bool SkinReacts;
		public Color SpurtTint;
		private float _traverseAge;
		private float _traverseLeft;
		private float _under;
		private float _ride;
		private Rect2 _fullRegion;
		private Node2D _wakeLayer;
		private Node2D _diveLayer;
		public String TraverseKey;
		public bool Digging;
		public float TraverseLift;
		public float RideLift;
		public string TraverseSize;
		public float MoundHeight;
		/// <summary>
		/// The field is a plain int, so values outside the listed codes are accepted without error.
		/// </summary>
		private int _ground;             // 0 none, 1 sand pulse, 2 water wake, 3 mud spray
		private float _strideClock;
		private Node2D _kickLayer;

		private float _pace;
		private float _drive;
		private bool _running;
		private Vector2 _motion;
		private Vector2 _screenMotion;

		public Sprite2D Draft;
		private Sprite2D _lastDraft;
		private float _draftLevel;

		/// <summary>
		/// The getter and setter pass straight through to _speed with no clamping, so any float,
		/// negative or NaN included, is stored as given. Writing Speed and writing _speed inside
		/// the class have the same effect.
		/// </summary>
		public float Speed
		{
			get => _speed;
			set => _speed = value;
		}

		public float SpurtAge;

		public Vector2 ScreenHeading;
		public float ScreenHeight;
		public Vector2 ScreenBody;
	}
}
