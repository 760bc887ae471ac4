/*
 * A delegate that takes a string id and returns a KeywordArgs.
 */
namespace TorsaTec.Game;

public delegate KeywordArgs KeywordContext(string id);
