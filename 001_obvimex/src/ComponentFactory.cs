/*
 * Picks the byte buffer implementation. A SecureByteStore is built and put through a write, flush
 * and read round trip, and it is returned only if that check passes. A failed check, or any
 * exception other than thread abort or interrupt, falls back to a plain ByteList.
 */
using System;

internal static class ComponentFactory
{
    /// <summary>
    /// 创建字节缓冲区实例，优先使用安全存储。
    /// </summary>
    /// <returns>安全存储实例；若不可用则返回普通实现。</returns>
    public static IByteStream CreateProvider()
    {
        // Unless a critical exception escapes, the result is never null, because ByteList is the
        // fallback.
        return TryCreateSecureStore() ?? new ByteList();
    }

    /// <summary>
    /// 尝试创建安全存储；若校验失败或创建过程中出现错误则返回null。
    /// </summary>
    /// <returns>安全存储实例；若创建失败则返回null。</returns>
    private static IByteStream TryCreateSecureStore()
    {
        try { 
            SecureByteStore device = new SecureByteStore();
            if (!VerifyStore(device))
            {
                // A store that fails the check never reaches the caller, so it is disposed here.
                device.Dispose();
                return null;
            }
            return device;
        }
        catch (Exception ex)
        {
            if (IsCriticalException(ex))
                throw;
            return null;
        }
    }

    private static bool IsCriticalException(Exception exception)
    {
        return exception is System.Threading.ThreadAbortException || exception is System.Threading.ThreadInterruptedException;
    }

    /// <summary>
    /// 确认指定的存储实例是有效的，即写入与读出的数据一致。
    /// </summary>
    /// <param name="rng">要检查的存储实例。</param>
    /// <returns>若实例有效则返回true；否则返回false。</returns>
    private static bool VerifyStore(IByteStream rng)
    {
        // The three sentinel bytes go to positions 0 to 2. The first Flush must report exactly 3,
        // and each read-back must match. After two more Flush calls, the second must report 0.
        byte[] sentinel = {0x00, 0x82, 0xFF};
        for (Int32 i = 0; i < sentinel.Length; i++)
        {
            byte sent = sentinel[i];
            rng.WriteByte(i, ref sent);
        }

        if (rng.Flush() != sentinel.Length)
            return false;

        for (Int32 i = 0; i < sentinel.Length; i++)
        {
            byte act;
            rng.ReadByte(i, out act);
            if (act != sentinel[i])
                return false;
        }

        rng.Flush();
        if (rng.Flush() != 0)
            return false;
        return true;
    }
}
