/*
 * Looks up installed products through Windows Installer. Product checks the state of one product
 * code and reads its version. Family walks the products related to an upgrade code by index,
 * passes each one through Product and keeps only those it returns.
 */
using System;
using System.Collections.Generic;
using static Garletor.Tools.Msi.API;

namespace Garletor.Tools.Msi
{
    /// <summary>An installed product.</summary>
    public class ProductInstance
    {
        internal ProductInstance(Guid productCode, string versionString)
        {
            ProductCode = productCode;
            VersionString = versionString;
        }

        public Guid ProductCode { get; }

        public string VersionString { get; }
    }

    /// <summary>Finds installed products, by product code or by upgrade code.</summary>
    public class ProductSpy
    {
        private const int ERROR_NO_MORE_ITEMS = 259;

        /// <summary>The product if it is installed, otherwise null.</summary>
        public ProductInstance Product(Guid productCode)
        {
            // The call's own status is ignored; any state other than STATE_DEFAULT gives null
            // before the version is read.
            QueryProductState(productCode, out ProductState state);
            if (state != ProductState.STATE_DEFAULT)
            {
                return null;
            }
            Utility.TranslateError(GetProductInfo(productCode, "VersionString", out string version));
            return new ProductInstance(productCode, version);
        }

        /// <summary>The installed products that share the upgrade code.</summary>
        public IEnumerable<ProductInstance> Family(Guid upgradeCode)
        {
            int result;
            // This is an iterator, so these calls run only as the caller enumerates. For example,
            // if indices 0 and 1 succeed and index 2 gives 259, two products are checked and the
            // loop ends without an error.
            for (int index = 0; (result = EnumRelatedProducts(upgradeCode, index, out Guid productCode)) == 0; index++)
            {
                ProductInstance product = Product(productCode);
                if (product != null)
                {
                    yield return product;
                }
            }
            if (result != ERROR_NO_MORE_ITEMS)
            {
                Utility.TranslateError(result);
            }
        }
    }
}
