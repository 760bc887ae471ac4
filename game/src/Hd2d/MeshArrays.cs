using System;
using Godot;
using GArray = Godot.Collections.Array;

namespace TorsaTec.Game.Hd2d;

/// <summary>
/// Helpers for the surface arrays of a mesh: Mesh.ARRAY_MAX slots, each either
/// empty or holding one array.
/// </summary>
public static class MeshArrays
{
	/// <summary>A fresh set of arrays: ARRAY_MAX wide, every slot null.</summary>
	public static GArray New()
	{
		var arrays = new GArray();
		// Resizing fills every slot with nil, which the readers below report as null.
		arrays.Resize((int)Mesh.ArrayType.Max);
		return arrays;
	}

	/// <summary>Hands a slot its array, and releases the Variant it crosses in.</summary>
	public static void Put(this GArray arrays, Mesh.ArrayType slot, Variant value)
	{
		arrays[(int)slot] = value;
		// The array keeps its own copy, so releasing the Variant here frees only the caller's
		// native handle. The caller must not use value again.
		value.Dispose();
	}

	/// <summary>Reads a vector slot back to a managed array (null when the slot is empty).</summary>
	public static Vector3[] Vectors(this GArray arrays, Mesh.ArrayType slot)
	{
		// Indexing returns a fresh Variant, and disposing it after the conversion avoids holding
		// onto native memory.
		using var value = arrays[(int)slot];
		return value.VariantType == Variant.Type.Nil ? null : value.AsVector3Array();
	}

	/// <summary>Reads a float slot back to a managed array (null when the slot is empty).</summary>
	public static float[] Floats(this GArray arrays, Mesh.ArrayType slot)
	{
		using var value = arrays[(int)slot];
		return value.VariantType == Variant.Type.Nil ? null : value.AsFloat32Array();
	}

	/// <summary>Reads an index slot back to a managed array (null when the slot is empty).</summary>
	public static int[] Ints(this GArray arrays, Mesh.ArrayType slot)
	{
		using var value = arrays[(int)slot];
		return value.VariantType == Variant.Type.Nil ? null : value.AsInt32Array();
	}
}
