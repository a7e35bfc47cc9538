// Stand-in for Reprise's RLM licence client and the licence server behind it. It reads the
// licence file for real, a product for each "LICENSE isv product version expiry count" line; the
// server it stands for refuses every checkout as "all licences in use", so no licence is granted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Reprise
{
    public static class RLM
    {
        /// <summary>
        /// The licence file could not be read.
        /// </summary>
        const int NotRead = -1;

        /// <summary>
        /// The handle is not open.
        /// </summary>
        const int BadHandle = -2;

        /// <summary>
        /// The server's answer to every checkout: all licences are in use.
        /// </summary>
        const int AllInUse = -22;

        static readonly Dictionary<nint, object> handles = new Dictionary<nint, object>();
        static readonly Dictionary<string, IntPtr> strings = new Dictionary<string, IntPtr>();
        static nint lastHandle = 0;

        class LicenseFile
        {
            public int Status;
            public List<string[]> Products = new List<string[]>();
        }

        class ProductList
        {
            public List<string[]> Products;
            public int Position;
        }

        class Checkout
        {
            public string[] Product;
            public int Status;
        }

        public static nint rlm_init(string licenseLocation, string appPath, string license)
        {
            LicenseFile file = new LicenseFile();
            try
            {
                foreach (string line in File.ReadAllLines(licenseLocation))
                {
                    string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length >= 6 && words[0].ToUpperInvariant() == "LICENSE")
                    {
                        file.Products.Add(new string[] { words[2], words[3], words[4] });
                    }
                }
            }
            catch (System.Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                file.Status = NotRead;
            }
            return Open(file);
        }

        public static int rlm_stat(nint handle)
        {
            LicenseFile file = Find<LicenseFile>(handle);
            return file == null ? BadHandle : file.Status;
        }

        /// <summary>
        /// Lists the file's products; 0 when there is none.
        /// </summary>
        public static nint rlm_products(nint handle, string product, string version)
        {
            // The product and version arguments are ignored, so every product of the file is
            // listed. The RLM client uses them to narrow the list to matching products.
            LicenseFile file = Find<LicenseFile>(handle);
            return file == null || file.Products.Count == 0 ? 0 : Open(new ProductList { Products = file.Products });
        }

        public static int rlm_product_first(nint products)
        {
            Find<ProductList>(products).Position = 0;
            return 0;
        }

        public static int rlm_product_next(nint products)
        {
            ProductList list = Find<ProductList>(products);
            list.Position++;
            return list.Position < list.Products.Count ? 0 : -1;
        }

        public static IntPtr rlm_product_name(nint products)
        {
            return ProductField(products, 0);
        }

        public static IntPtr rlm_product_ver(nint products)
        {
            return ProductField(products, 1);
        }

        public static IntPtr rlm_product_exp(nint products)
        {
            return ProductField(products, 2);
        }

        public static void rlm_products_free(nint products)
        {
            Close(products);
        }

        /// <summary>
        /// Asks the server for the product; it refuses, and the handle carries its answer.
        /// </summary>
        public static nint rlm_checkout(nint handle, string product, string version, int count)
        {
            LicenseFile file = Find<LicenseFile>(handle);
            string[] known = file?.Products.FirstOrDefault(p => p[0] == product && p[1] == version);
            // The count is ignored, and the refusal is the same for any count. The RLM client asks
            // for that many licences, and a server with free ones grants them.
            return Open(new Checkout { Product = known ?? new string[] { product, version, "" }, Status = AllInUse });
        }

        public static int rlm_license_stat(nint license)
        {
            Checkout checkout = Find<Checkout>(license);
            return checkout == null ? BadHandle : checkout.Status;
        }

        public static int rlm_get_attr_health(nint license)
        {
            return rlm_license_stat(license);
        }

        public static int rlm_license_share(nint license)
        {
            return 0;
        }

        public static IntPtr rlm_errstring(nint license, nint handle, byte[] buffer)
        {
            // The buffer and handle are ignored and the buffer is left untouched; only the
            // returned pointer carries the text. The RLM client writes the message into the buffer
            // it is given.
            return ToPointer(rlm_license_stat(license) == AllInUse ? "All licenses in use" : "Bad handle");
        }

        public static int rlm_checkin(nint license)
        {
            return Close(license) ? 0 : BadHandle;
        }

        public static IntPtr rlm_license_exp(nint license)
        {
            Checkout checkout = Find<Checkout>(license);
            return ToPointer(checkout == null ? "" : checkout.Product[2]);
        }

        /// <summary>
        /// Days from today to the expiry date (d-mmm-yyyy); 0 for one without a date.
        /// </summary>
        public static int rlm_license_exp_days(nint license)
        {
            DateTime expiry;
            string text = marshalToString(rlm_license_exp(license));
            return DateTime.TryParseExact(text, "d-MMM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry)
                ? (expiry - DateTime.Today).Days : 0;
        }

        public static string marshalToString(IntPtr pointer)
        {
            return pointer == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(pointer);
        }

        static IntPtr ProductField(nint products, int field)
        {
            ProductList list = Find<ProductList>(products);
            return ToPointer(list.Products[list.Position][field]);
        }

        /// <summary>
        /// Strings are handed back as pointers; each distinct text is allocated once.
        /// </summary>
        static IntPtr ToPointer(string text)
        {
            lock (strings)
            {
                IntPtr pointer;
                if (!strings.TryGetValue(text, out pointer))
                {
                    pointer = Marshal.StringToHGlobalAnsi(text);
                    strings[text] = pointer;
                }
                return pointer;
            }
        }

        static nint Open(object target)
        {
            lock (handles)
            {
                lastHandle++;
                handles[lastHandle] = target;
                return lastHandle;
            }
        }

        static bool Close(nint handle)
        {
            lock (handles)
            {
                return handles.Remove(handle);
            }
        }

        static T Find<T>(nint handle) where T : class
        {
            lock (handles)
            {
                object target;
                handles.TryGetValue(handle, out target);
                return target as T;
            }
        }
    }
}
