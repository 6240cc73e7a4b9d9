/*
 * Computes an HMAC over DigestEngine. Initialize builds the inner and outer padded key blocks and
 * saves an engine snapshot after each one. Update streams message bytes into the inner hash.
 * Finish hashes the inner result under the outer snapshot, then restores the inner snapshot so
 * another message can use the same key. Initialize must run before Update or Finish.
 */
using System;

internal sealed class HmacAlgorithm
{
private const byte InnerPad = 0x36;
private const byte OuterPad = 0x5C;

private readonly int digestSize;
private readonly int blockLength;
private DigestEngine innerState;
private DigestEngine outerState;
private readonly byte[] inputPad;
private readonly byte[] outputBuffer;
private readonly DigestEngine digest = new DigestEngine();

public HmacAlgorithm()
{
digestSize = digest.GetDigestSize();
blockLength = digest.GetByteLength();
inputPad = new byte[blockLength];
outputBuffer = new byte[blockLength + digestSize];
}

public void Initialize(byte[] key)
{
digest.Reset();

int keyLength = key.Length;
// Keys longer than one block are hashed first, so the padded key becomes the digest-size hash
// followed by zeros.
if (keyLength > blockLength)
{
digest.BlockUpdate(key, 0, keyLength);
digest.DoFinal(inputPad, 0);
keyLength = digestSize;
}
else
{
Array.Copy(key, 0, inputPad, 0, keyLength);
}

Array.Clear(inputPad, keyLength, blockLength - keyLength);
// The zero-padded key is copied into outputBuffer before either XOR, so both pads start from the
// same key bytes.
Array.Copy(inputPad, 0, outputBuffer, 0, blockLength);

XorPad(inputPad, blockLength, InnerPad);
XorPad(outputBuffer, blockLength, OuterPad);

outerState = digest.Copy();
outerState.BlockUpdate(outputBuffer, 0, blockLength);

digest.BlockUpdate(inputPad, 0, inputPad.Length);
innerState = digest.Copy();
}

public int GetHashSize()
{
return digestSize;
}

public void Update(byte[] input, int offset, int length)
{
digest.BlockUpdate(input, offset, length);
}

public int Finish(byte[] output, int offset)
{
// The inner hash is written just after the outer pad block and then fed to the restored outer
// state.
digest.DoFinal(outputBuffer, blockLength);
digest.Restore(outerState);
digest.BlockUpdate(outputBuffer, blockLength, digest.GetDigestSize());

int written = digest.DoFinal(output, offset);
Array.Clear(outputBuffer, blockLength, digestSize);
digest.Restore(innerState);

return written;
}

private static void XorPad(byte[] pad, int length, byte value)
{
for (int i = 0; i < length; i++)
{
pad[i] ^= value;
}
}
}
