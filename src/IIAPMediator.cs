/// <summary>
/// The in-app purchase store behind IAP_Manager; results come back through IAPEvents.
/// </summary>
public interface IIAPMediator
{
    void Init();
    void Shutdown();
    int GetItemBalance(string itemID);
    void TakeItem(string itemID, int amount);
    void BuyItem(string itemID);
    void RestoreTransactions();
}
