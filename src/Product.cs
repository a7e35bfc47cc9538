namespace RegClass
{
    /// <summary>
    /// A product of the licence file. Two products with the same name, version and expiry text
    /// are equal, so that duplicates are dropped.
    /// </summary>
    public class Product
    {
        public Product(string productName, string version, string expirationDate)
        {
            ProductName = productName;
            Version = version;
            ExpirationDate = expirationDate;
        }

        public string ProductName { get; }

        public string Version { get; }

        public string ExpirationDate { get; }

        public override bool Equals(object obj)
        {
            Product other = obj as Product;
            return other != null && other.ProductName == ProductName && other.Version == Version && other.ExpirationDate == ExpirationDate;
        }

        public override int GetHashCode()
        {
            return (ProductName + "\n" + Version + "\n" + ExpirationDate).GetHashCode();
        }
    }
}
