/// <summary>
/// Holds a port, a byte payload, a timestamp and an integer flags value behind plain get/set pairs.
/// Every setter stores its value without checks, and the payload keeps the array reference it is
/// given.
/// </summary>
internal sealed class ResponseInfo : ByteCodeProvider {
	private int port;
	private byte[] payload;
	private long timestamp;
	private int flags;
	public ResponseInfo() {
	}
	public int GetPort() {
		return port;
	}
	public void SetPort(int value) {
		port = value;
	}
	public byte[] GetPayload() {
		return payload;
	}
	public void SetPayload(byte[] value) {
		payload = value;
	}
	public long GetTimestamp() {
		return timestamp;
	}
	public void SetTimestamp(long value) {
		timestamp = value;
	}
	public int GetFlags() {
		return flags;
	}
	public void SetFlags(int value) {
		flags = value;
	}
}
