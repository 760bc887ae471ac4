/*
 * Declares two immutable records of settings, each field defaulting when omitted.
 */
namespace TorsaTec.Sim;

public sealed record SignatureAura
(
    int Seconds = 0,
    int Bump = 0,
    bool Unmarked = false
);

public sealed record SignatureWeather
(
    int Seconds = 100,
    int? Uses = null,
    int Speed = 0
);
