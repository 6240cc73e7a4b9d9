/*
 * Mutable holder for one query result: a label, two integers, two arrays and a flag byte, plus
 * read-only properties that each test one bit of the flag byte. The array setters keep the
 * caller's array reference and do not copy it.
 */
using System;

internal sealed class QueryResultInfo
{
  private byte flags; private PagingOptions[] nodes;
  private int level; private int index2; private string label; private EntryItem[] entries2;
  public QueryResultInfo()
  {
  }
  public EntryItem[] Entries2
  {
    get
    {
      return this.entries2;
    }
    set
    {
      this.entries2 = value;
    }
  }
  public PagingOptions[] Nodes
  {
    get
    {
      return this.nodes;
    }
    set
    {
      this.nodes = value;
    }
  }
  public string Label
  {
    get
    {
      return this.label;
    }
    set
    {
      this.label = value;
    }
  }
  public int Level
  {
    get
    {
      return this.level;
    }
    set
    {
      this.level = value;
    }
  }
  public int Index2
  {
    get
    {
      return this.index2;
    }
    set
    {
      this.index2 = value;
    }
  }
  public byte Flags
  {
    get
    {
      return this.flags;
    }
    set
    {
      this.flags = value;
    }
  }
  /// <summary>
  /// For example, Flags 9 (binary 1001) makes HasBit8 and HasBit1 true and HasBit16 false.
  /// </summary>
  public Boolean HasBit8
  {
    get
    {
      return ((this.Flags & 8) != 0);
    }
  }
  public Boolean HasBit16
  {
    get
    {
      return ((this.Flags & 16) != 0);
    }
  }
  public Boolean HasBit1
  {
    get
    {
      return ((this.Flags & 1) != 0);
    }
  }
}
