using System.Diagnostics;
using SelnoNor.App.Core.Network;

namespace SelnoNor.App.Data;

/// <summary>Подписка: статус, тарифы, оплата в браузере и проверка оплаты.</summary>
public sealed class SubscriptionRepository
{
    private readonly ApiService _api;
    private string? _pendingOrderId;

    public SubscriptionRepository(ApiService api) => _api = api;

    public Task<SubscriptionStatusDto> GetStatusAsync() => _api.SubscriptionStatusAsync();

    public Task<List<PlanDto>> GetPlansAsync() => _api.PlansAsync();

    /// <summary>Creates the order and opens its payment page in the browser; the order is checked by RestoreAsync.</summary>
    public async Task PurchaseAsync(string productId)
    {
        var payment = await _api.InitiatePaymentAsync(new InitiatePaymentRequest { ProductId = productId });
        _pendingOrderId = payment.OrderId;
        Process.Start(new ProcessStartInfo(payment.PaymentUrl) { UseShellExecute = true });
    }

    /// <summary>«Проверить подписку»: the pending order's payment status, then the subscription status.</summary>
    public async Task<SubscriptionStatusDto> RestoreAsync()
    {
        if (_pendingOrderId is not null)
        {
            var payment = await _api.PaymentStatusAsync(_pendingOrderId);
            if (payment.Status != "PENDING") _pendingOrderId = null;
        }
        return await _api.SubscriptionStatusAsync();
    }
}
