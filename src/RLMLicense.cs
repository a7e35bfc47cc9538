namespace RegClass
{
    /// <summary>
    /// Keeps the validity that every licence path sets: 1 for a valid licence, 0 otherwise.
    /// </summary>
    public static class RLMLicense
    {
        static int licenseValid = 0;

        public static void SetLicenseValid(int valid)
        {
            licenseValid = valid;
        }

        public static int GetLicenseData()
        {
            return licenseValid;
        }
    }
}
