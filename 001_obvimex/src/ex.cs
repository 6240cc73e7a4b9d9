/// <summary>
/// Session set-up run after a connection is opened; its body is virtualized.
/// </summary>
internal sealed class ex
{
    private Pelvonor.Database.XConnection connection;

    public ex(Pelvonor.Database.XConnection xConnection)
    {
        connection = xConnection;
    }

    public void auy()
    {
        object[] args = new object[1];
        args[0] = this;
        ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), "", args);
    }
}
