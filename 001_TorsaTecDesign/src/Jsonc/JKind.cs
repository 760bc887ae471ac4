/*
 * Names the kinds of JSON value, with true and false kept apart.
 */
namespace TorsaTec.Design.Jsonc;

public enum JKind { Object, Array, String, Number, True, False, Null }
