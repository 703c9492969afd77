using PaddleSDK;
using PaddleSDK.Product;
using WelraVex.Logging;

namespace WelraVex.Licensing
{
    /// <summary>
    /// Joins the Paddle product (PaddleShim) to LicenseModel: the Paddle product carries the Auto trial,
    /// which becomes a LicenseModel with a Trial of type Auto. No product, or no trial on it, gives null.
    /// </summary>
    internal static class PaddleLicense
    {
        /// <summary>The licence from the Paddle product already on this machine, if any.</summary>
        public static LicenseModel? LoadExisting() => FromProduct(PaddleShim.LoadExisting());

        /// <summary>Starts the Auto trial through Paddle (or loads the existing one) and returns its licence.</summary>
        public static LicenseModel? StartNew()
        {
            try
            {
                return FromProduct(PaddleShim.StartNew());
            }
            catch (PaddleException ex)
            {
                ApplicationLog.Warn("LicensePaddleStartFailed", ex.Message);
                return null;
            }
        }

        private static LicenseModel? FromProduct(PaddleProduct? product)
        {
            if (product?.TrialStartDate is not { } start || product.TrialLength <= 0)
                return null;

            return new LicenseModel(new Trial(TrialType.Auto, start.Date, product.TrialLength));
        }
    }
}
