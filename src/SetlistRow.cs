namespace SetlistEditor
{
    /// <summary>
    /// One song of the master list. The texts start empty rather than null, because new rows
    /// leave Tag unset and the filter and the output read every field.
    /// </summary>
    public class SetlistRow
    {
        public string Tag { get; set; } = "";

        public string Song { get; set; } = "";

        public string Artist { get; set; } = "";

        /// <summary>
        /// The song stays in the list but has no place in the set, so it is written out as 999.
        /// </summary>
        public bool IsUnfinished { get; set; }
    }
}
