/*
 * Immutable, value-compared record pairing a recommended sensitivity with a scrub speed.
 */
namespace EdgePad.Services;

public sealed record CalibrationRecommendation(double Sensitivity, double ScrubSpeed);
