// The per-tick snapshot of the field that RaceSimulator.CornersAndStep.cs builds before anyone moves: where each
// racer stands, how fast it goes, and whether it is on the alt path or finished.
global using AuraFrame = (TorsaTec.Sim.Fix Pos, TorsaTec.Sim.Fix Lane, TorsaTec.Sim.Fix Speed, int Segment, bool OnAlt, bool Finished);
