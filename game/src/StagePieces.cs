using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// One race's own stage and the training on it (spec §36.6): each picture has its own piece, and a
/// piece's dressing grows level by level.
/// </summary>
public abstract partial class StagePiece
{
    public TrainingStage Host = null!;
    public int Variant;
    public int Level;
    /// <summary>
    /// Pixel scale from stage pixels to screen; At and DrawProp default to it.
    /// </summary>
    protected const int S = 3;

    /// <summary>
    /// The highest level already dressed; Upgrade uses it so no level is ever dressed twice.
    /// </summary>
    public int Dress { get; private set; }

    protected CampMon Racer => Host.RacerMon;
    protected IReadOnlyList<CampMon> Partners => Host.PartnerMons;
    protected IEnumerable<CampMon> Workers => Host.Workers;
    protected bool Failed => Host.Report.Failed;

    public virtual int Variants => 1;
    public virtual string BeatSound => "DUN_Stomp";
    public virtual string Name => GetType().Name;

    /// <summary>The piece for a picture; a picture none of them matches gets the plain one (spec §36.6).</summary>
    public static StagePiece For(string picture) => picture switch
    {
        "dash-track" => new DashPiece(),
        "long-trail" => new TrailPiece(),
        "dojo" => new DojoPiece(),
        "waterfall" => new FallsPiece(),
        "shrine" => new ShrinePiece(),
        _ => new PlainPiece(),
    };

    public virtual void Begin()
    {
    }

    /// <summary>Dresses the stage for every level up to its own.</summary>
    public void DressUp()
    {
        // Level 1 is the bare stage, so dressing starts at 2; this re-dresses from scratch, while
        // Upgrade only adds new levels.
        for (var level = 2; level <= Level; level++) { Dressed(level); }
        Dress = Level;
    }

    protected virtual void Dressed(int level)
    {
    }

    /// <summary>The news lines a new level brings.</summary>
    public virtual (string, string) News(int level) => ("", "");

    /// <summary>The spots a level adds to the stage.</summary>
    public virtual IEnumerable<Vector2> Spots(int level) => Array.Empty<Vector2>();
}

/// <summary>The stage for a picture none of the others matches - what every race is rehearsed on until one has its own.</summary>
public sealed class PlainPiece : StagePiece
{
}
