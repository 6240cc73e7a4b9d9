/*
 * Wraps one element of a System.Array, addressed by an index vector, as a binding of kind 17,
 * reading and writing it through Array.GetValue and Array.SetValue. Clone and CopyFrom copy the
 * array and index references, type and tag, so every copy addresses the same element.
 */
using System;

internal sealed class ArrayValueNode : TypedBinding
{
	private System.Array array;

	private int[] indices;

	public ArrayValueNode()
		: base(17)
	{
	}

	public System.Array Array()
	{
		return array;
	}

	public void Array(System.Array value)
	{
		array = value;
	}

	public int[] Indices()
	{
		return indices;
	}

	public void Indices(int[] value)
	{
		indices = value;
	}

	public override object GetValue2()
	{
		// The index vector's length must match the array's rank, as Array.GetValue requires.
		return Array().GetValue(Indices());
	}

	public override void SetValue2(object value)
	{
		Array().SetValue(value, Indices());
	}

	public override ValueBase Clone()
	{
		ArrayValueNode node = new ArrayValueNode();
		node.Array(Array());
		node.Indices(Indices());
		node.SetValueType(GetValueType());
		node.SetTag(GetTag());
		return node;
	}

	public override ValueBase CopyFrom(ValueBase source)
	{
		this.SetTag(source.GetTag());
		// Only another kind-17 node is accepted; the tag has already been copied before any other
		// kind throws.
		if (source.GetKind() == 17)
		{
			ArrayValueNode other = (ArrayValueNode)source;
			this.Array(other.Array());
			this.Indices(other.Indices());
			this.SetValueType(other.GetValueType());
		}
		else
		{
			throw new ArgumentOutOfRangeException();
		}
		return this;
	}

	public override bool IsCompatibleWith(TypedBinding binding)
	{
		ArrayValueNode other = (ArrayValueNode)binding;
		return Array() == other.Array() && ArrayUtil.SameElements(this.Indices(), other.Indices());
	}
}
