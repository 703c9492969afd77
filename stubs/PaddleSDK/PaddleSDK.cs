// Stand-in for the Paddle licensing SDK (namespaces PaddleSDK, PaddleSDK.Product).
// Paddle is a licence server that can't be reached from here, so this stand-in always refuses:
// there is no product to load and no trial to start (CreateProduct throws PaddleException).
using System;

namespace PaddleSDK
{
    public class PaddleException : Exception
    {
        public PaddleException(string message) : base(message) { }
    }
}

namespace PaddleSDK.Product
{
    public enum TrialType
    {
        UsageLimited
    }

    public enum ProductType
    {
        SdkProduct
    }

    public class PaddleProductConfig
    {
        public string ProductName { get; set; }
        public string VendorName { get; set; }
        public int TrialLength { get; set; }
        public TrialType TrialType { get; set; }
    }

    public class PaddleProduct
    {
        private const string Refusal = "The Paddle licence server is not available: no product or trial can be loaded.";

        public PaddleProduct(string productId)
        {
            ProductId = productId;
        }

        public string ProductId { get; }

        /// <summary>When the product's trial started; null when no trial was ever started.</summary>
        public DateTime? TrialStartDate { get; private set; }

        /// <summary>Trial length in days.</summary>
        public int TrialLength { get; private set; }

        /// <summary>Loads the product already registered on this machine. The stand-in has none.</summary>
        public static PaddleProduct CreateProduct(string productId) => throw new PaddleException(Refusal);

        /// <summary>Registers the product with the licence server (starting its trial). The stand-in refuses.</summary>
        public static PaddleProduct CreateProduct(string productId, ProductType productType, PaddleProductConfig config) => throw new PaddleException(Refusal);
    }
}
