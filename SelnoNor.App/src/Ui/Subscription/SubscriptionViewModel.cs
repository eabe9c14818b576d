/*
 * Shows the subscription status and the plans available from SubscriptionRepository, and runs
 * purchase and restore. LoadAsync fetches the status and the plans in separate try blocks, so a
 * failure in one does not stop the other. PurchaseAsync asks the repository to purchase and then
 * reloads, while RestoreAsync replaces Status directly. Busy and Restoring guard separately, so a
 * purchase and a restore can overlap.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using SelnoNor.App.Core.Network;
using SelnoNor.App.Data;
using SelnoNor.App.Infrastructure;

namespace SelnoNor.App.Ui.Subscription;

public sealed class SubscriptionViewModel : ObservableObject
{
    private readonly SubscriptionRepository _repo;
    private SubscriptionStatusDto? _status;
    private bool _busy;
    private bool _restoring;
    private string? _error;

    public ObservableCollection<PlanDto> Plans { get; } = new();
    public ICommand PurchaseCommand { get; }
    public ICommand RestoreCommand { get; }

    public SubscriptionViewModel(SubscriptionRepository repo)
    {
        _repo = repo;
        PurchaseCommand = new AsyncRelayCommand<PlanDto>(p => PurchaseAsync(p));
        RestoreCommand = new AsyncRelayCommand(RestoreAsync);
    }

    public SubscriptionStatusDto? Status
    {
        get => _status;
        set
        {
            // SetProperty returns true only when the value changed, so the three derived display
            // properties are re-notified only then.
            if (SetProperty(ref _status, value))
                NotifyChanged(nameof(StatusTitle), nameof(StatusAccent), nameof(StatusDetail));
        }
    }

    public string? StatusTitle
        => Status?.HasActive == true ? "Подписка активна" : "Нет активной подписки";

    /// <summary>
    /// These are the same values as Success and TextSecondary in the theme colors.
    /// </summary>
    public string? StatusAccent
        => Status?.HasActive == true ? "#2ECC71" : "#9B9BB0";

    public string? StatusDetail
    {
        get
        {
            // A missing subscription or a missing ValidUntil gives a null detail.
            var valid = Status?.Subscription?.ValidUntil;
            return valid is null ? null : $"Действует до: {FormatDate(valid)}";
        }
    }

    public bool Busy { get => _busy; set => SetProperty(ref _busy, value); }
    public bool Restoring { get => _restoring; set => SetProperty(ref _restoring, value); }
    public string? Error { get => _error; set => SetProperty(ref _error, value); }

    public event Action<string>? MessageRaised;

    /// <summary>
    /// There is no guard here and Error is never cleared, so an earlier load error stays until a
    /// purchase or restore resets it.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            Status = await _repo.GetStatusAsync();
        }
        catch (Exception ex)
        {
            Error = ErrorParser.Message(ex);
        }
        try
        {
            var plans = await _repo.GetPlansAsync();
            // Plans are replaced only after the fetch succeeds.
            Plans.Clear();
            foreach (var p in plans) Plans.Add(p);
        }
        catch (Exception ex)
        {
            Error = ErrorParser.Message(ex);
        }
    }

    public async Task PurchaseAsync(PlanDto plan)
    {
        if (Busy) return;
        Busy = true;
        Error = null;
        try
        {
            MessageRaised?.Invoke("Открываем страницу оплаты в браузере…");
            await _repo.PurchaseAsync(plan.ProductId);
            MessageRaised?.Invoke("Оплатите подписку в браузере, затем нажмите «Проверить подписку»");
            // The reload picks up any status change the purchase call has already produced.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Error = ErrorParser.Message(ex);
            MessageRaised?.Invoke(ErrorParser.Message(ex));
        }
        finally
        {
            Busy = false;
        }
    }

    public async Task RestoreAsync()
    {
        if (Restoring) return;
        Restoring = true;
        Error = null;
        try
        {
            Status = await _repo.RestoreAsync();
            MessageRaised?.Invoke("Подписка проверена");
        }
        catch (Exception ex)
        {
            Error = ErrorParser.Message(ex);
            MessageRaised?.Invoke(ErrorParser.Message(ex));
        }
        finally
        {
            Restoring = false;
        }
    }

    /// <summary>
    /// Returns the local calendar date of the parsed timestamp, so a late-evening UTC time can show
    /// as the next day in a zone ahead of UTC. Text that cannot be parsed is returned unchanged.
    /// </summary>
    private static string FormatDate(string iso)
    {
        if (DateTimeOffset.TryParse(iso, out var dt))
            return dt.LocalDateTime.ToString("yyyy-MM-dd");
        return iso;
    }
}
