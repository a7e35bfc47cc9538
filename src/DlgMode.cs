namespace RegClass
{
    /// <summary>
    /// The kinds of licence warning dialog.
    /// </summary>
    public enum DlgMode
    {
        /// <summary>No licence file.</summary>
        T1,
        /// <summary>Licensing or network error.</summary>
        T2,
        /// <summary>All licences in use.</summary>
        T3,
        /// <summary>Commercial licence about to expire.</summary>
        T4,
        /// <summary>Demo licence.</summary>
        T7,
        /// <summary>Student licence terms.</summary>
        T8,
        /// <summary>More than one licence file.</summary>
        T9,
        /// <summary>Licence info.</summary>
        T10,
    }
}
