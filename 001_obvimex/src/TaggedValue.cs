/// <summary> A value paired with a tag. </summary>
internal struct TaggedValue
{
	/// <summary> The value. </summary>
	private int value;
	/// <summary> The tag attached to the value. </summary>
	private readonly byte tag;

	/// <summary> Constructor. </summary>
	///
	/// <param name="value"> The value. </param>
	/// <param name="tag">	 The tag attached to the value. </param>
	public TaggedValue(int value, byte tag)
	{
		// Initialize the structure
		this.value = 0;
		// A struct constructor must assign every field before calling an instance method, so value
		// is zeroed first; this.tag is still unassigned at this call, which the compiler accepts
		// only because SetValue never reads it.
		this.SetValue(value);
		this.tag = tag;
	}

	/// <summary> Gets the value. </summary>
	///
	/// <returns> The value. </returns>
	[Tag]
	public int GetValue()
	{
		return this.value;
	}

	/// <summary> Sets the value. </summary>
	///
	/// <param name="value"> The value. </param>
	public void SetValue(int value)
	{
		// Changing the value changes equality and the hash; a copy already stored as a dictionary
		// key or set member is a separate struct copy and is not affected.
		this.value = value;
	}

	/// <summary> Gets the tag. </summary>
	///
	/// <returns> The tag. </returns>
	[Tag]
	public byte GetTag()
	{
		return this.tag;
	}

	/// <summary> Assesses whether an object is equal to this object. The comparison is based only on the value. </summary>
	///
	/// <param name="obj"> The object to assess. </param>
	///
	/// <returns> True if the objects match; otherwise false. </returns>
	public override bool Equals(object obj)
	{
		// A boxed TaggedValue compares by value; any other type, including null, yields false.
		if (obj is TaggedValue)
		{
			TaggedValue other = (TaggedValue)obj;
			return this.IsEqualTo(other);
		}
		return false;
	}

	/// <summary> Assesses whether other is equal to this object. The comparison is based only on the value. </summary>
	///
	/// <param name="other"> The tagged value to assess. </param>
	///
	/// <returns> True if the objects match; otherwise false. </returns>
	public bool IsEqualTo(TaggedValue other)
	{
		return other.GetValue() == this.GetValue();
	}

	/// <summary> Equality operator. </summary>
	///
	/// <param name="lhs"> The left hand side. </param>
	/// <param name="rhs"> The right hand side. </param>
	///
	/// <returns> True if the parameters are considered equivalent. </returns>
	public static bool operator ==(TaggedValue lhs, TaggedValue rhs)
	{
		return lhs.IsEqualTo(rhs);
	}

	/// <summary> Inequality operator. </summary>
	///
	/// <param name="lhs"> The left hand side. </param>
	/// <param name="rhs"> The right hand side. </param>
	///
	/// <returns> True if the parameters are not considered equivalent. </returns>
	public static bool operator !=(TaggedValue lhs, TaggedValue rhs)
	{
		return !(lhs == rhs);
	}

	/// <summary> Gets the hash used to identify this object. </summary>
	///
	/// <returns> The hash code for this object. </returns>
	public override int GetHashCode()
	{
		// Hashes only the value, matching IsEqualTo, so equal instances with different tags land
		// in the same bucket; keep both in step if the tag ever joins the comparison.
		return this.GetValue().GetHashCode();
	}

	/// <summary> Returns a string representation of this object. </summary>
	///
	/// <returns> A string that represents this object. </returns>
	public override string ToString()
	{
		return this.GetValue().ToString();
	}
}
