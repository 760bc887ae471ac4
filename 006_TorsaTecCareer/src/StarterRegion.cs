/*
 * Pairs a region name with its list of starter species.
 */
using System.Text.Json;
namespace TorsaTec.Career;

public sealed record StarterRegion(string Region, string[] Species);
