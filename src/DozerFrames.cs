namespace ObbeVio
{
    // The Dozer's pixels, as a 4x2 sheet: two closed, two open, two
    // stretched, two black.
    //
    // Each 300px cell has 4px of air around it, which the UV bookkeeping skips.
    internal static class DozerFrames
    {
        /// <summary>
        /// Four padded 308px cells by two, so SetAnimCell expects a 1232x616 PNG.
        /// </summary>
        internal const int AnimCell = 300;
        internal const int AnimPad = 4;
        internal const int AnimCols = 4, AnimRows = 2;
        /// <summary>
        /// Numbered row by row from the top left: 0-3 on the top row, 4-7 below.
        /// </summary>
        internal const int ClosedA = 0, ClosedB = 1, OpenA = 2, OpenB = 3,
                           StretchA = 4, StretchB = 5, BlackA = 6, BlackB = 7;

        // The jumpscare: its own sheet, 8x6.
        internal const int DeathCols = 8, DeathRows = 6;

        // 30ms a frame, with a few held longer.
        internal static readonly int[] DeathMs =
        {
            30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 40, 30,
            30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30,
            30, 30, 30, 30, 30, 30, 30, 30, 60, 30,
            60
        };
    }
}
