using System;
using System.Security.Cryptography;


    /// <summary>
    /// Block transformation.
    /// </summary>
    internal interface IBlockTransform
  {
    /// <summary>
    /// Return the input block size in bytes.
    /// </summary>
    int GetInputBlockSize();

    /// <summary>
    /// Return the output block size in bytes.
    /// </summary>
    int GetOutputBlockSize();

    /// <summary>
    /// Transform a block.
    /// </summary>
    int TransformBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, RandomNumberGenerator random);
  }

    /// <summary>
    /// Source of a value accessor.
    /// </summary>
    internal interface IValueSource
  {
    /// <summary>
    /// Return the value accessor.
    /// </summary>
    IValueAccessor GetValueAccessor();
  }

    /// <summary>
    /// Access to a value in intrinsic .NET data-types.
    /// </summary>
    internal interface IValueAccessor
    {
      /// <summary>
      /// Return TRUE if this node has valid data.
      /// </summary>
      bool HasValue();

      /// <summary>
      /// Return the current value.
      /// </summary>
      object GetValue();

      /// <summary>
      /// Reset the accessor.
      /// </summary>
      void Reset();
    }

    /// <summary>
    /// Object that can be released.
    /// </summary>
    internal interface IReleasable
  {
    /// <summary>
    /// Release the object.
    /// </summary>
    void Release();
  }

  /// <summary>
  /// Byte-wise access by position.
  /// </summary>
  internal interface IByteStream : IDisposable
  {
    /// <summary>
    /// Read one byte.
    /// </summary>
    /// <param name="pos">Position.</param>
    /// <param name="val">One byte.</param>
    void ReadByte(int pos, out byte val);

    /// <summary>
    /// Write a byte at a position.
    /// </summary>
    /// <param name="pos">Position.</param>
    /// <param name="val">Byte to write.</param>
    void WriteByte(int pos, ref byte val);

    /// <summary>
    /// Return how many bytes were written since the last flush, and start counting anew.
    /// </summary>
    int Flush();

    int GetLength();

    void Clear();

    IByteStream CreateNew();
  }

  /// <summary>
  /// One array, by-ref or pointer modifier of a type.
  /// </summary>
  internal struct TypeModifier
  {
    /// <summary>
    /// Modifier kind: array, by-ref or pointer.
    /// </summary>
    public int Kind;
    /// <summary>
    /// Count array dimensions.
    /// </summary>
    public int Rank;
  }
