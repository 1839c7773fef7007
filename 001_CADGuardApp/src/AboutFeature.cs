/*
 * Lists two features, with fixed numeric values 0 and 1.
 */
namespace CADGuard.App
{
    public enum AboutFeature
    {
        VirusCleanup = 0,
        DrawingCleanup = 1,
    }
}
