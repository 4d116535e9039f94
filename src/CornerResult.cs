namespace BrabeVik
{
    // Outcome of filleting one line-line corner in FilletCrvCore; the default is Invalid.
    internal enum CornerResult
    {
        /// <summary>
        /// Keep Invalid first: its value 0 makes it the default.
        /// </summary>
        Invalid,
        TooLarge,
        Success
    }
}
