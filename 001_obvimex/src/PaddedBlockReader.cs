/*
 * Decodes one padded block at a time. The wrapped BlockSource transforms the input into a private
 * buffer, the buffer's layout is checked, and only the bytes after the zero separator are copied
 * out. Block sizes are read once in the constructor and cached, and Dispose releases the wrapped
 * source.
 */
using System;
using System.Security.Cryptography;


internal sealed class PaddedBlockReader : IBlockTransform, IDisposable
{
  private BlockSource source;
  private byte[] buffer;
  private readonly int inputBlockSize;
  private readonly int outputBlockSize;
  public PaddedBlockReader(BlockSource transform)
  {
    if (transform == null)
      throw new ArgumentNullException();
    // Sources that report CanReuseTransform are rejected.
    if (transform.CanReuseTransform)
      throw new NotSupportedException();
    source = transform;
    // The scratch buffer matches the source's full output block, so any decoded block fits and the
    // buffer is reused by every call.
    buffer = new byte[transform.OutputBlockSize];
    inputBlockSize = this.GetInputBlockSize();
    outputBlockSize = this.GetOutputBlockSize();
  }
  public int GetInputBlockSize()
  {
    return source.InputBlockSize;
  }
  public int GetOutputBlockSize()
  {
    // Ten bytes of each decoded block hold the marker, padding and separator. For example, a
    // 128-byte source block yields at most 118 data bytes.
    return source.OutputBlockSize - 10;
  }
  public int InputBlockSize
  {
    get
    {
      return inputBlockSize;
    }
  }
  public int OutputBlockSize
  {
    get
    {
      return outputBlockSize;
    }
  }
  public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset, RandomNumberGenerator rng)
  {
    return this.DecodeBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, rng);
  }
  private int DecodeBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset, RandomNumberGenerator rng)
  {
    byte[] array;
    int index;
    int num1 = source.OutputBlockSize;
    array = buffer;
    source.TransformBlock(inputBuffer, inputOffset, inputCount, array, 0, rng);
    byte num2 = array[0];
    // Both checks lead to one throw: a first byte other than 2, or a separator before position 9.
    // When no zero byte exists, FindSeparator returns -1, the increment makes it 0, and the index
    // check fails as well.
    bool flag = num2 != (byte) 2;
    index = FindSeparator(num2, array, 0, num1);
    ++index;
    if (flag | index < 10)
      throw new InvalidOperationException("ERR_BAD_PKCS7_PADDING");
    int count = num1 - index;
    Buffer.BlockCopy(array, index, outputBuffer, outputOffset, count);
    return count;
  }
  private static int FindSeparator(byte first, byte[] buffer, int start, int count)
  {
    // The scan starts after the marker byte and returns the first zero byte it finds.
    for (int index = start + 1; index != start + count; ++index)
    {
      if (buffer[index] == 0)
        return index;
    }
    return -1;
  }
  public void Dispose()
  {
    if (source == null)
      return;
    source.Dispose();
    source = null;
  }
}
