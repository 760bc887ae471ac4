using System;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

partial class CareerCamp
{
    /// <summary>A pending event, asked in camp: a partner speaker steps up to the racer, a speaker from
    /// outside walks in and leaves again after; the racer's own events are asked where it stands.
    /// The bot answers with its policy's pick.</summary>
    void PlayOffer(EventOffer offer, Action<EventResult> done)
    {
        var who = offer.Speaker;
        var scene = new EventScene
        {
            offer = offer, owner = this, done = done, who = who,
            face = SpeciesOrNull(who.Species),
            pick = _policy == null ? 0 : _policy.AnswerEvent(_run, offer),
        };
        var beside = _racer.Position + new Vector2(56, 0);
        if (who.Kind == SpeakerKind.Partner && who.Partner >= 0 && who.Partner < _partners.Count)
            scene.mon = _partners[who.Partner];
        else if (who.Kind != SpeakerKind.Racer && scene.face != null)
        {
            // A visitor enters from the same off-trail point the wild ones use.
            scene.mon = CampMon.Make(scene.face, who.Shiny, 2);
            scene.mon.Position = CampLayout.ToScreen(new Vector2(-12, 190));
            scene.visitor = true;
            _mons.AddChild(scene.mon);
        }
        if (scene.mon == null) { scene.Play(); return; }
        scene.home = scene.mon.Position;
        scene.homeRow = CampMon.FacingRow(beside - scene.home);
        scene.mon.WalkTo(beside, 0.7, CampMon.FacingRow(_racer.Position - beside), "Idle").Finished += scene.Play;
    }

    /// <summary>The turn's visit or recruit, after its catch: a visitor's catch, or someone joining.</summary>
    void PlayReport(ChaseReport report, bool visitor, Action then)
    {
        if (report == null) then();
        else if (visitor) PlayCatch(report, true, then);
        else PlayRecruit(report, then);
    }
}
