namespace PWGTEMPLATE
{
    /// <summary>
    /// The device screens: 3.5" and 4.3"
    /// </summary>
    public static class PWGScreenDimension
    {
        /// <summary>
        /// Index of the second dimension of ImageDimensions
        /// </summary>
        public enum Dim
        {
            Width,
            Height
        }

        /// <summary>
        /// Screen sizes as they appear in the image names
        /// </summary>
        public static readonly string[] ScreenSize = { "35", "43" };

        /// <summary>
        /// Image width and height of each screen
        /// </summary>
        public static readonly int[,] ImageDimensions = { { 320, 240 }, { 480, 272 } };
    }
}
