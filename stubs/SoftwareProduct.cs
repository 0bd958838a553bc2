// Stand-in for the maker's licensing library, Garroro.Windows.SoftwareProduct, which can't be had.
// It checks nothing and never activates, so every start shows the licence notice and waits.
using System;
using System.Reflection;

namespace Garroro.Windows.SoftwareProduct
{
    public class Product
    {
        public Product(Assembly assembly, DateTime compilationTimestampUtc, string secretKey, string productName)
        {
        }

        public LicensingEngine LicensingEngine { get; } = new();
    }

    public class LicensingEngine
    {
        /// <summary>
        ///     Always false: no key, setting or date activates the stand-in.
        /// </summary>
        public bool IsActivated => false;
    }
}
