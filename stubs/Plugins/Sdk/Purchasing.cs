// Stand-in for Unity IAP: billing answers unpaid (every purchase declined, restore finds nothing); only tests may set Paid.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UnityEngine.Purchasing.Security;

namespace UnityEngine.Purchasing
{
    public enum ProductType { Consumable, NonConsumable, Subscription }
    public enum InitializationFailureReason { PurchasingUnavailable, NoProductsAvailable, AppNotKnown }
    public enum PurchaseProcessingResult { Complete, Pending }
    public enum PurchaseFailureReason { PurchasingUnavailable, ExistingPurchasePending, ProductUnavailable, SignatureInvalid, UserCancelled, PaymentDeclined, DuplicateTransaction, Unknown }

    public interface IPurchasingModule { }
    public interface IExtensionProvider { }

    public interface IStoreListener
    {
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product i, PurchaseFailureReason p);
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
    }

    public interface IStoreController
    {
        void InitiatePurchase(string productId);
        void ConfirmPendingPurchase(Product product);
    }

    public class StandardPurchasingModule : IPurchasingModule
    {
        public static StandardPurchasingModule Instance() { return new StandardPurchasingModule(); }
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductDefinition> products = new List<ProductDefinition>();
        public static ConfigurationBuilder Instance(IPurchasingModule first, params IPurchasingModule[] rest) { return new ConfigurationBuilder(); }
        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            if (!products.Exists(p => p.id == id)) products.Add(new ProductDefinition(id, type));
            return this;
        }
    }

    public class ProductDefinition
    {
        public ProductDefinition(string id, ProductType type) { this.id = id; this.type = type; }
        public string id { get; }
        public ProductType type { get; }
    }

    public class ProductMetadata
    {
        /// <summary>
        /// localizedPrice stays 0 and the currency stays USD because no store catalog is fetched;
        /// Unity IAP fills both from the store's product data.
        /// </summary>
        public decimal localizedPrice { get; internal set; }
        public string isoCurrencyCode { get; internal set; } = "USD";
    }

    public class Product
    {
        internal Product(ProductDefinition d) { definition = d; }
        public ProductDefinition definition { get; }
        public ProductMetadata metadata { get; } = new ProductMetadata();
        public string receipt { get; internal set; }
        public string transactionID { get; internal set; }
    }

    public class PurchaseEventArgs
    {
        internal PurchaseEventArgs(Product p) { purchasedProduct = p; }
        public Product purchasedProduct { get; }
    }

    public static class UnityPurchasing
    {
        // Test hook: only test code sets this. While false every purchase is declined.
        public static bool Paid;

        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            // Calls OnInitialized at once, on the caller's thread, and never calls
            // OnInitializeFailed; Unity IAP reports initialization asynchronously and can report
            // failure.
            listener.OnInitialized(new StandInStore(listener, builder.products), new StandInExtensions());
        }
    }

    class StandInExtensions : IExtensionProvider { }

    class StandInStore : IStoreController
    {
        readonly IStoreListener listener;
        readonly Dictionary<string, Product> products = new Dictionary<string, Product>();
        static int orders;

        public StandInStore(IStoreListener l, List<ProductDefinition> defs)
        {
            listener = l;
            foreach (var d in defs) products[d.id] = new Product(d);
        }

        public void InitiatePurchase(string productId)
        {
            products.TryGetValue(productId ?? "", out var p);
            SdkLocal.NextFrame(() =>
            {
                if (p == null) { listener.OnPurchaseFailed(new Product(new ProductDefinition(productId, ProductType.Consumable)), PurchaseFailureReason.ProductUnavailable); return; }
                if (!UnityPurchasing.Paid) { listener.OnPurchaseFailed(p, PurchaseFailureReason.PaymentDeclined); return; }
                var bought = new Product(p.definition) { transactionID = "GPA.STANDIN-" + (++orders) };
                bought.receipt = CrossPlatformValidator.MakeReceipt(bought);
                // The PurchaseProcessingResult returned here is ignored, so Pending changes
                // nothing; Unity IAP keeps a pending purchase open until ConfirmPendingPurchase is
                // called.
                listener.ProcessPurchase(new PurchaseEventArgs(bought));
            });
        }

        /// <summary>
        /// Empty, since no purchase is ever left open to confirm.
        /// </summary>
        public void ConfirmPendingPurchase(Product product) { }
    }
}

namespace UnityEngine.Purchasing.Security
{
    public interface IPurchaseReceipt
    {
        string productID { get; }
        DateTime purchaseDate { get; }
        string transactionID { get; }
    }

    public class IAPSecurityException : Exception
    {
        public IAPSecurityException() { }
        public IAPSecurityException(string message) : base(message) { }
    }

    class StandInReceipt : IPurchaseReceipt
    {
        public string productID { get; set; }
        public DateTime purchaseDate { get; set; }
        public string transactionID { get; set; }
    }

    public class GooglePlayTangle { public static byte[] Data() { return new byte[0]; } }
    public class AppleTangle { public static byte[] Data() { return new byte[0]; } }

    public class CrossPlatformValidator
    {
        public CrossPlatformValidator(byte[] googlePublicKey, byte[] appleRootCert, string appBundleId) { }

        static readonly JsonSerializerOptions plain = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static string Sign(string json) { return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("stand-in store:" + json))); }

        // A Google Play shaped unified receipt, issued only by the stand-in store while Paid.
        internal static string MakeReceipt(Product p)
        {
            string json = JsonSerializer.Serialize(new Dictionary<string, object> {
                { "orderId", p.transactionID }, { "packageName", Application.identifier }, { "productId", p.definition.id },
                { "purchaseTime", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, { "purchaseState", 0 }, { "purchaseToken", Guid.NewGuid().ToString("N") } }, plain);
            string payload = JsonSerializer.Serialize(new Dictionary<string, string> { { "json", json }, { "signature", Sign(json) } }, plain);
            return JsonSerializer.Serialize(new Dictionary<string, string> { { "Store", "GooglePlay" }, { "TransactionID", p.transactionID }, { "Payload", payload } }, plain);
        }

        // No real store key is held: only the stand-in store's own signed receipts pass, and only while Paid.
        public IPurchaseReceipt[] Validate(string unityIAPReceipt)
        {
            try
            {
                if (UnityPurchasing.Paid)
                {
                    var payload = JsonDocument.Parse(JsonDocument.Parse(unityIAPReceipt).RootElement.GetProperty("Payload").GetString()).RootElement;
                    string json = payload.GetProperty("json").GetString();
                    if (payload.GetProperty("signature").GetString() == Sign(json))
                    {
                        var j = JsonDocument.Parse(json).RootElement;
                        return new IPurchaseReceipt[] { new StandInReceipt {
                            productID = j.GetProperty("productId").GetString(), transactionID = j.GetProperty("orderId").GetString(),
                            purchaseDate = DateTimeOffset.FromUnixTimeMilliseconds(j.GetProperty("purchaseTime").GetInt64()).UtcDateTime } };
                    }
                }
            }
            catch (Exception e) { throw new IAPSecurityException(e.Message); }
            throw new IAPSecurityException("Receipt could not be validated");
        }
    }
}
