namespace SYDATRA.ViewModels
{
    /// <summary>
    /// Printer technology codes, as the driver server and PrinterInfo.PrinterMethod use them.
    /// </summary>
    public static class PrinterMethodType
    {
        public const int Unknown = -1;
        public const int Inkjet = 0;
        public const int Laser = 1;
    }
}
