/// <summary>
/// A ByteCodeProvider holding private option fields; both integer fields start at -1, the rest at
/// defaults.
/// </summary>
internal sealed class ImportOptions : ByteCodeProvider
{
    private string as_url;
    private bool as_no_certificado;
    private bool as_activo;

    private ValueHolder[] objCer509;

    private int ln_NoCertificadoP = -1;
    private int ln_NoCertificadoS = -1;

    public ImportOptions()
    {

    }
}
