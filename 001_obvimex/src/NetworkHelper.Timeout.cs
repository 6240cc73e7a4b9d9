internal sealed partial class NetworkHelper
{
    private sealed partial class TimeoutWebClient
    {
        public void SetTimeout(int value)
        {
            timeout = value;
        }
    }
}
