/*
 * Declares a record pairing a species with its collection entry, plus the setup screen's tab and
 * mode enums.
 */
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public sealed record NatureSubject(Species Species, CollectionEntry Entry, string Picked,
	bool Racer);

public partial class CareerSetupScreen : Control
{
	public enum PhoneTab { Racer, Partners, Coaches, More }

	enum Mode { Deck, Racer, Partner }
}
