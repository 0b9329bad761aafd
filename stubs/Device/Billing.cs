// Stands in for Plugin.InAppBilling (the store's billing is not rebuilt here): it answers unpaid,
// so PurchaseAsync gives null, and nothing turns that around.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.InAppBilling.Abstractions;

namespace Plugin.InAppBilling
{
    public static class CrossInAppBilling
    {
        public static bool IsSupported => true;
        public static InAppBillingImplementation Current { get; } = new InAppBillingImplementation();
    }

    public class InAppBillingImplementation
    {
        public Task<bool> ConnectAsync(ItemType itemType) => Task.FromResult(true);

        // One product for each id asked, in the order asked.
        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
            Task.FromResult<IEnumerable<InAppBillingProduct>>(productIds.Select(id => new InAppBillingProduct { ProductId = id }).ToList());

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType) =>
            Task.FromResult<IEnumerable<InAppBillingPurchase>>(new InAppBillingPurchase[0]);

        // Nothing was bought, so there is nothing to consume.
        public Task<bool> ConsumePurchaseAsync(string productId, string purchaseToken) => Task.FromResult(false);

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload) =>
            Task.FromResult<InAppBillingPurchase>(null);

        public Task DisconnectAsync() => Task.CompletedTask;
    }
}

namespace Plugin.InAppBilling.Abstractions
{
    public enum ItemType { InAppPurchase }
    public enum PurchaseState { Purchased }
    public enum ConsumptionState { NoYetConsumed }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
        public PurchaseState State { get; set; }
        public ConsumptionState ConsumptionState { get; set; }
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(string message) : base(message) { }
    }
}
