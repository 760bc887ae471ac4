/*
 * Lists twelve field kinds; Key, first, is the enum's default value.
 */
using System.Text.Json.Nodes;
using TorsaTec.Sim;

namespace TorsaTec.Design.Rules;

public enum FieldKind { Key, Text, Line, Int, Bool, Choice, Ref, RefList, Condition, Info, Odds, Range }
