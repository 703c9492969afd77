/*
 * Wraps product creation for the activation library. StartNew first calls LoadExisting, which
 * turns a PaddleException into null, and builds a new product with the shared configuration only
 * when that lookup fails.
 */
using PaddleSDK;
using PaddleSDK.Product;

namespace WelraVex
{
    /// <summary>
    /// PaddleShim mediates the Paddle product activation library used in this
    /// edition of WelraVex.
    /// </summary>
    public static class PaddleShim
    {
        private const string PRODUCT_ID = "YOUR_PADDLE_PRODUCT_ID";

        /// <summary>
        /// Sets a usage-limited trial of length 15; only StartNew's fallback creation passes it.
        /// </summary>
        private static readonly PaddleProductConfig _config = new PaddleProductConfig
        {
            ProductName = "WelraVex",
            VendorName = "Contoso Software",
            TrialLength = 15,
            TrialType = TrialType.UsageLimited
        };

        public static PaddleProduct LoadExisting()
        {
            try
            {
                return PaddleProduct.CreateProduct(PRODUCT_ID);
            }
            catch (PaddleException)
            {
                // Null means the lookup failed, so callers must check for it.
                return null;
            }
        }

        public static PaddleProduct StartNew()
        {
            var _existing = LoadExisting();
            // Reusing a loaded product keeps its state from being overwritten.
            if (_existing != null)
                return _existing;

            new PaddleProduct(PRODUCT_ID);
            return PaddleProduct.CreateProduct(PRODUCT_ID, ProductType.SdkProduct, _config);
        }
    }
}
