internal sealed partial class SalesDocumentProcessor
{
    private enum PricingMode
    {
        Standard
    }
}
